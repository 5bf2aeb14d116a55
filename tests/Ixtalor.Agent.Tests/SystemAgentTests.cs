/*
 * Starts a second agent the way Program chooses one when the environment names a Consul
 * configuration file, so the settings come from the server's key-value endpoint instead of a conf
 * file. Checks that this yields a SystemAgentLauncher that registers with the system connect
 * config, and that its task executor refuses shell steps.
 */
using System.Text.Json;
using Agent.Common.Abstract;
using Agent.Common.DependencyInjection;
using Agent.Common.Services;
using Agent.System.Services.Implementation;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class SystemAgentTests(StandInServerFixture fixture)
{
    [Fact]
    public async Task WithConsulConfig_TheSystemAgentStartsOnTheStandIns_AndRefusesShellSteps()
    {
        var directory = Directory.CreateTempSubdirectory("system-agent").FullName;
        var consulConfig = Path.Combine(directory, "consul.json");
        // The file names the Consul address and the key whose value holds the agent settings.
        await File.WriteAllTextAsync(consulConfig, JsonSerializer.Serialize(new { address = fixture.ConsulUri, key = "ixtalor/agent-system" }));
        // The settings are stored under that key before the host is built, which is when the
        // builder reads them.
        await fixture.Client.PutAsync(new Uri(fixture.ConsulUri + "v1/kv/ixtalor/agent-system"), new StringContent(JsonSerializer.Serialize(new
        {
            BaseUri = fixture.BaseUri,
            Agent = new { Name = "system-agent" },
            Plugins = new { CSharpPath = StandInServerFixture.PluginsPath },
            WorkConfigs = new { Path = Path.Combine(directory, "work-configs") }
        })));

        // The variable is set only around GetLauncher and the host build and is cleared in
        // finally, so the fixture's agent and other tests never see it.
        Environment.SetEnvironmentVariable("CONSUL_CONFIG_FILE", consulConfig);
        IAgentLauncher launcher;
        IHost host;
        try
        {
            launcher = Program.GetLauncher();
            host = launcher.GetBuilder([]).ConfigureServices().Build();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CONSUL_CONFIG_FILE", null);
        }

        using var stop = new CancellationTokenSource();
        try
        {
            // The run task is not awaited; it ends through the token cancelled in finally.
            _ = launcher.Start(host, stop.Token);
            await StandInServerFixture.WaitFor(() => fixture.Collected.Agents.Values.Any(x => x.Name == "system-agent"));

            Assert.IsType<SystemAgentLauncher>(launcher);
            Assert.Equal("System connect config", fixture.Collected.Agents.Values.Last(x => x.Name == "system-agent").ConnectConfigName);
            // At least one recorded request carries userspace -1, as sent by this system agent.
            Assert.Contains(fixture.Collected.Requests, x => JsonSerializer.Serialize(x).Contains("\"userspace\":\"-1\""));

            // Calls the executor directly, without the server, so the refusal comes back as the
            // task's result.
            var shellTask = await host.Services.GetRequiredService<ITaskExecutor>().Execute(new AgentTaskEvent
            {
                Id = Guid.NewGuid(),
                TaskInfo = new AgentTaskInfo { Script = "jobs:\n  - steps:\n      - run: echo hi" }
            });
            Assert.Equal(AgentTaskExecutingStatuses.ExecutionFailed, shellTask.Status);
            Assert.Equal("Shell commands are disabled for system agents.", shellTask.Message);
        }
        finally
        {
            await stop.CancelAsync();
            host.Dispose();
        }
    }
}
