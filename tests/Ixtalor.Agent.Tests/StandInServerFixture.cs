/*
 * A shared xUnit collection fixture. It starts the StandInServer web app on ports the system
 * chooses, copies the Tcp and Udp plugins and starts one default agent against it, then waits
 * until the server has recorded the agent. Tests send control requests through Client, read what
 * the server recorded through Collected, and poll with WaitFor because the agent reports back
 * asynchronously. StartAgent and CopyPlugin serve tests that need their own agent or a plugin
 * added later.
 */
using System.Net.Http.Json;
using System.Reflection;
using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Agent.Default.Services.Implementation;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Ixtalor.Agent.Tests;

/// <summary>
/// The stand-in server on free ports, and a default agent connected to it as the program starts one.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    public const string AgentName = "test-agent";

    /// <summary>
    /// Read from the AssemblyMetadata attribute keyed PluginsPath; Single throws during type
    /// initialization unless exactly one exists.
    /// </summary>
    public static readonly string PluginsPath = typeof(StandInServerFixture).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == "PluginsPath").Value!;

    private readonly CancellationTokenSource _stop = new();
    private WebApplication _app = null!;

    public string BaseUri { get; private set; } = string.Empty;

    public string ConsulUri { get; private set; } = string.Empty;

    public string AgentDirectory { get; } = Directory.CreateTempSubdirectory("agent").FullName;

    public IHost Agent { get; private set; } = null!;

    /// <summary>
    /// Resolved from the server's container on each access, so it shows what the server has
    /// recorded so far.
    /// </summary>
    public Collected Collected => (Collected)_app.Services.GetService(typeof(Collected))!;

    public HttpClient Client { get; } = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    });

    public async Task InitializeAsync()
    {
        // Port 0 lets the system choose free ports; the addresses actually bound are read back
        // from Urls after start.
        _app = StandInServer.Build(["--Port=0", "--ConsulPort=0"]);
        await _app.StartAsync();
        // The https address is the API base and the http one is used as the Consul address; each
        // Single throws unless exactly one URL has that scheme.
        BaseUri = _app.Urls.Single(x => x.StartsWith("https")) + "/";
        ConsulUri = _app.Urls.Single(x => x.StartsWith("http:")) + "/";
        Client.BaseAddress = new Uri(BaseUri);

        AppOptions.IsInsecure = true;
        foreach (var plugin in new[] { "Agent.TcpPlugin", "Agent.UdpPlugin" })
        {
            CopyPlugin(plugin);
        }

        // The agent loads plugins from its own folder, so CopyPlugin can add plugins later without
        // touching the built output.
        Agent = (await StartAgent(AgentDirectory, AgentName, BaseUri, Path.Combine(AgentDirectory, "plugins"), _stop.Token)).Host;
        // The fixture is ready only after the server has recorded the agent's registration.
        await WaitFor(() => Collected.Agents.Values.Any(x => x.Name == AgentName));
    }

    /// <summary>
    /// Starts a default agent in its folder, as the program does, with the settings that the tests share.
    /// </summary>
    public static async Task<(IHost Host, Task Run)> StartAgent(string directory, string name, string baseUri, string pluginsPath,
        CancellationToken cancellationToken)
    {
        // The settings are written as a conf file in the agent's folder; FlushTime and
        // SendInterval of 200 ms keep buffered data and logs from waiting long.
        var config = Path.Combine(directory, "monitoring-agent.conf");
        await File.WriteAllTextAsync(config, $"""
            BaseUri = {baseUri}
            ApiKey = test-key
            FileStorage = {directory}
            [Agent]
            Name = {name}
            SlotsCount = 3
            [Plugins]
            CSharpPath = {pluginsPath}
            [WorkConfigs]
            Path = {directory}/work-configs
            [Buffer]
            BufferPath = {directory}/buffer
            FlushTime = 00:00:00.200
            [Logging]
            SendInterval = 00:00:00.200
            """);
        var launcher = new DefaultAgentLauncher();
        var host = launcher.GetBuilder([], config).ConfigureServices().Build();
        // The host is built but runs only through Start; the returned Run task lets callers check
        // whether the agent has stopped.
        return (host, launcher.Start(host, cancellationToken));
    }

    /// <summary>
    /// Copies a built plugin's folder into the agent's plugins folder.
    /// </summary>
    public void CopyPlugin(string name)
    {
        var target = Directory.CreateDirectory(Path.Combine(AgentDirectory, "plugins", name));
        foreach (var file in Directory.GetFiles(Path.Combine(PluginsPath, name)))
        {
            // The copy overwrites existing files, so copying a plugin again replaces its files.
            File.Copy(file, Path.Combine(target.FullName, Path.GetFileName(file)), true);
        }
    }

    /// <summary>
    /// Sends a task from the stand-in and waits for its result.
    /// </summary>
    public async Task<AgentTaskResultEvent> RunTask(object task)
    {
        var response = await Client.PostAsJsonAsync("control/tasks", task);
        // The control endpoint answers with the new task's id, and the result for that id appears
        // in Collected.Results once the agent reports it.
        var id = (await response.Content.ReadFromJsonAsync<IdResponse>())!.Id;
        await WaitFor(() => Collected.Results.ContainsKey(id));
        return Collected.Results[id];
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 20)
    {
        // Polls every 50 ms, 20 times per second of the limit, so the default gives up after about
        // 20 seconds; the final check turns a timeout into a failed assertion.
        for (var i = 0; i < seconds * 20 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition(), "The condition was not met in time.");
    }

    public async Task DisposeAsync()
    {
        // Cancels the agent's run first, then disposes the agent, and stops the server it talks to
        // last.
        await _stop.CancelAsync();
        Agent.Dispose();
        await _app.DisposeAsync();
    }

    private record IdResponse(Guid Id);
}

/// <summary>
/// Binds the fixture to the collection name used by the test classes, so all of them share one
/// instance.
/// </summary>
[CollectionDefinition(nameof(StandInServerFixture))]
public class StandInServerCollection : ICollectionFixture<StandInServerFixture>
{
}
