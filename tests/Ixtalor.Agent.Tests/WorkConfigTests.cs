/*
 * Tests continuous work configs, which open a TCP or UDP listener through a plugin and turn what
 * it receives into records for the collector. A pushed set of configs replaces the previous one.
 * Each config is saved under work-configs as its id plus .json and starts listening; pushing an
 * empty set stops it and deletes the file. Saved configs start from disk even when the scheduler
 * cannot be reached, and a filesystem buffer keeps their chunks for a later start to send. The
 * tests judge listening from outside, by whether the port can be bound.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Net.Http.Json;
using Agent.Common.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class WorkConfigTests(StandInServerFixture fixture)
{
    /// <summary>
    /// Binds port 0 so the system picks a free port, and returns that port after the listener is
    /// released.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// customFields adds a source field holding the plugin name to each record; the test reads it
    /// back to tell which listener produced the record.
    /// </summary>
    private static string Script(string plugin, int port, string streamKey, string format, string bufferType = "memory") => $"""
        continuous-jobs:
          - name: listen
            init-step:
              plugin: {plugin}
              with:
                listen: 127.0.0.1
                port: {port}
                streamKey: {streamKey}
                format: {format}
                bufferType: {bufferType}
                customFields:
                  source: {plugin}
        """;

    private IEnumerable<JsonElement> Records(string streamKey) => fixture.Collected.Records
        .Select(x => JsonSerializer.SerializeToElement(x))
        .Where(x => x.GetProperty("streamKey").GetString() == streamKey)
        .Select(x => x.GetProperty("record"));

    [Theory]
    [InlineData("tcp")]
    [InlineData("udp")]
    public async Task ListenerConfig_SendsRecordsToTheCollector_UntilRemoved(string plugin)
    {
        var port = FreePort();
        var streamKey = $"{plugin}-stream";
        // The free port doubles as the config id, so the saved file is named after the port.
        await fixture.Client.PostAsJsonAsync("control/work-configs",
            new[] { new { id = port, name = plugin, script = Script(plugin, port, streamKey, "json") } });
        await StandInServerFixture.WaitFor(() => File.Exists(Path.Combine(fixture.AgentDirectory, "work-configs", $"{port}.json")));

        var lines = Encoding.UTF8.GetBytes("{\"level\":\"info\"}\nnot json\n{\"level\":\"warn\"}\n");
        // Data is resent on each poll because the listener may not be up yet; Send ignores refused
        // connections, and the loop ends once any record for the stream key arrives.
        await StandInServerFixture.WaitFor(() =>
        {
            Send(plugin, port, lines);
            return Records(streamKey).Any();
        });

        var record = Records(streamKey).First();
        Assert.Equal(plugin, record.GetProperty("source").GetString());

        // An empty set removes the config, so its listener closes and the port becomes bindable
        // again.
        await fixture.Client.PostAsJsonAsync("control/work-configs", Array.Empty<object>());
        await StandInServerFixture.WaitFor(() => CanBind(plugin, port));
        Assert.False(File.Exists(Path.Combine(fixture.AgentDirectory, "work-configs", $"{port}.json")));
    }

    [Fact]
    public async Task SavedConfig_ListensWithoutTheScheduler_AndWhatItKeptOnDiskIsSentAtTheNextStart()
    {
        var port = FreePort();
        var streamKey = $"saved-{port}";
        var directory = Directory.CreateTempSubdirectory("saved").FullName;
        var buffer = Directory.CreateDirectory(Path.Combine(directory, "buffer")).FullName;
        Directory.CreateDirectory(Path.Combine(directory, "work-configs"));
        // Chunk files under the buffer folder show that the filesystem buffer kept data.
        bool HasChunkFiles() => Directory.EnumerateFiles(buffer, "*.chunk", SearchOption.AllDirectories).Any();
        // The config is on disk before the agent starts and uses the filesystem buffer, so this
        // agent runs it from its saved folder.
        await File.WriteAllTextAsync(Path.Combine(directory, "work-configs", "1.json"),
            JsonSerializer.Serialize(new { Id = 1, Script = Script("tcp", port, streamKey, "json", "filesystem") }));

        using (var stop = new CancellationTokenSource())
        {
            // BaseUri points at a free port that nothing listens on, so this agent cannot reach a
            // server.
            var (offline, run) = await StandInServerFixture.StartAgent(directory, "offline-agent",
                $"https://127.0.0.1:{FreePort()}/", StandInServerFixture.PluginsPath, stop.Token);
            try
            {
                await StandInServerFixture.WaitFor(() => !CanBind("tcp", port));
                Send("tcp", port, "{\"saved\":1}\n"u8.ToArray());
                await StandInServerFixture.WaitFor(HasChunkFiles);
                // The agent's run must keep going even though its server is unreachable.
                Assert.False(run.IsCompleted);
            }
            finally
            {
                await stop.CancelAsync();
                offline.Dispose();
            }
        }

        using (var stop = new CancellationTokenSource())
        {
            // The same folder with the fixture's server, so the chunks left on disk can now be
            // sent.
            var (restarted, _) = await StandInServerFixture.StartAgent(directory, "restarted-agent", fixture.BaseUri,
                StandInServerFixture.PluginsPath, stop.Token);
            try
            {
                await StandInServerFixture.WaitFor(() => Records(streamKey).Any());
                // Exactly one record arrives, so the saved chunk is not delivered twice.
                Assert.Equal(1, Records(streamKey).Single().GetProperty("saved").GetInt32());
                // The chunk files are removed once sent.
                await StandInServerFixture.WaitFor(() => !HasChunkFiles());
            }
            finally
            {
                await stop.CancelAsync();
                restarted.Dispose();
            }
        }
    }

    [Fact]
    public async Task ConfigThatEnded_StartsAgain_WhenTheSameSetIsPushed()
    {
        var executor = fixture.Agent.Services.GetRequiredService<ITaskExecutor>();
        var port = FreePort();
        var configs = new[] { new { id = port, name = "tcp", script = Script("tcp", port, $"again-{port}", "json") } };
        // Filling every slot with sleeping tasks leaves the pushed config no slot, so it ends and
        // the agent logs that.
        var sleeping = Enumerable.Range(0, executor.FreeSlotsCount)
            .Select(_ => TaskExecutionTests.Task("jobs:\n  - steps:\n      - run: sleep 20")).ToList();
        var running = sleeping.Select(executor.Execute).ToList();

        await fixture.Client.PostAsJsonAsync("control/work-configs", configs);
        await StandInServerFixture.WaitFor(() => fixture.Collected.AgentLogs.Any(x => x.Value.StartsWith($"Work config {port} ended")));
        sleeping.ForEach(x => executor.CancelTask(x.Id));
        await Task.WhenAll(running);

        // Pushing the same set again must restart the ended config even though nothing in the set
        // changed.
        await fixture.Client.PostAsJsonAsync("control/work-configs", configs);
        await StandInServerFixture.WaitFor(() => !CanBind("tcp", port));
        await fixture.Client.PostAsJsonAsync("control/work-configs", Array.Empty<object>());
        await StandInServerFixture.WaitFor(() => CanBind("tcp", port));
    }

    /// <summary>
    /// Tries to bind the loopback port for that protocol; a SocketException means a listener still
    /// holds it.
    /// </summary>
    private static bool CanBind(string plugin, int port)
    {
        try
        {
            using var socket = plugin == "tcp"
                ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends once over TCP or UDP, then waits 300 ms so the agent can read and buffer the data
    /// before the caller checks; refused connections are ignored.
    /// </summary>
    private static void Send(string plugin, int port, byte[] data)
    {
        try
        {
            if (plugin == "tcp")
            {
                using var client = new TcpClient("127.0.0.1", port);
                client.GetStream().Write(data);
            }
            else
            {
                using var client = new UdpClient();
                client.Send(data, "127.0.0.1", port);
            }

            Thread.Sleep(300);
        }
        catch (SocketException)
        {
            // not listening yet
        }
    }
}
