/*
 * Starts the agent by removing the insecure-connect flag from the arguments and picking an
 * optional connect config path. It then builds and runs a host through the first launcher that
 * reports itself available. Any exception is written to standard error and turned into the general
 * error exit code.
 */
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Agent.Default.Services.Implementation;
using Agent.System.Services.Implementation;

namespace Ixtalor.Agent;

/// <summary>
/// Starts the agent: <c>Ixtalor.Agent [connect-config-path] [--insecureConnect] [--Setting=value ...]</c>.
/// </summary>
public static class Program
{
    private const string InsecureConnectArg = "--insecureConnect";

    public static async Task<int> Main(string[] args)
    {
        AppOptions.IsInsecure = args.Contains(InsecureConnectArg);
        var hostArgs = args.Where(x => x != InsecureConnectArg).ToArray();
        // The first argument counts as the config path only if it is neither an option nor a
        // setting. For "agent.json --X=1" the path is "agent.json", and for "Key=1" it is null.
        // hostArgs still holds the path.
        var connectConfig = hostArgs.Length > 0 && !hostArgs[0].StartsWith('-') && !hostArgs[0].Contains('=')
            ? hostArgs[0]
            : null;

        try
        {
            var launcher = GetLauncher();
            using var host = launcher.GetBuilder(hostArgs, connectConfig).ConfigureServices().Build();
            await launcher.Start(host, CancellationToken.None);
            return AppConstants.ExitCodes.SUCCESS;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return AppConstants.ExitCodes.GENERAL_ERROR;
        }
    }

    /// <summary>
    /// The first available launcher: the system agent's before the default one, which is always available.
    /// </summary>
    public static IAgentLauncher GetLauncher()
        => new IAgentLauncher[] { new SystemAgentLauncher(), new DefaultAgentLauncher() }.First(x => x.IsAvailable);
}
