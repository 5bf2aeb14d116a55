/*
 * Builds and starts the agent host. GetBuilder sets up configuration, logging and service
 * registrations, applies an optional environment override, and wraps the host as a Windows service
 * or a systemd unit. Start checks the plugins directory before it runs the host built from that
 * builder.
 */
namespace Agent.Default.Services.Implementation;

using Common.Abstract;
using Common.Configuration;
using Common.DependencyInjection;
using Common.Helpers;
using Common.Services;
using DependencyInjection;
using Microsoft.Extensions.Configuration.CommandLine;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Ini;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Ixtalor.ShellProvider.Helpers;
using System.Runtime.CompilerServices;

/// <summary>
/// Application startup service that runs the agent in the background
/// </summary>
public class DefaultAgentLauncher : IAgentLauncher
{
    public bool IsAvailable => true;


    public AgentHostBuilder GetBuilder(string[] args, string? connectConfig = null)
    {
        // The configuration callback fills this captured variable when the host is built. The
        // ConnectConfigManager factory reads it only when that singleton is first resolved, which
        // is after configuration has run.
        string connectConfigPath = string.Empty;

        IHostBuilder hostBuilder = Host
            .CreateDefaultBuilder(args)
            .ConfigureAppConfiguration(args, x => connectConfigPath = x, connectConfig)
            .ConfigureLogging()
            .ConfigureServices(services =>
            {
                services.AddSingleton<IKeyAccessor, SettingsKeyAccessor>();

                services.AddTransient<IAgentSchedulerApiHttpService, HttpServices.Implementation.AgentSchedulerApiHttpService>();

                services.AddSingleton<IConnectConfigManager, ConnectConfigManager>(x => new ConnectConfigManager(connectConfigPath));

                services.AddSingleton<SystemVariableRepositoryBase, SystemVariableRepository>();
            });

        // A non-blank value replaces the host environment name, which also picks the
        // appsettings.{name}.ini file to load.
        string? environment = Environment.GetEnvironmentVariable(AppConstants.EnvironmentEnv);

        if (!string.IsNullOrWhiteSpace(environment))
        {
            hostBuilder.UseEnvironment(environment);
        }

        // On any other platform the builder is returned without a service wrapper.
        IHostBuilder wrappedHostBuilder = OperatingSystemHelper.GetCurrentOS() switch
        {
            PlatformID.Win32NT => hostBuilder.UseWindowsService(),
            PlatformID.Unix => hostBuilder.UseSystemd(),
            _ => hostBuilder,
        };

        return new AgentHostBuilder { HostBuilder = wrappedHostBuilder };
    }

    public Task Start(IHost host, CancellationToken cancellationToken)
    {
        // Both checks throw before the host runs, so an empty or non-writable plugins directory
        // stops startup.
        string? pluginsDirPath = host.Services.GetRequiredService<IOptions<Settings>>().Value.Plugins.CSharpPath;

        if (string.IsNullOrWhiteSpace(pluginsDirPath))
        {
            throw new Exception("The plugins directory is not set and is not optional.");
        }

        if (!FileSystemAccessHelper.CheckIfDirectoryWritable(pluginsDirPath))
        {
            throw new Exception($"Do not have write access to the plugins directory: '{pluginsDirPath}'.");
        }

        return host.RunAsync(cancellationToken);
    }
}
