/*
 * Checks, end to end against the server, the default agent that the fixture starts. It covers the
 * agent's registration data, a shell job's output, the Tasks received metric, cancelling a running
 * task through the control endpoint, loading a plugin at run time, and the agent logs it sends.
 */
using System.Net.Http.Json;
using App.Metrics;
using Ixtalor.Core.Models.Agents.Scheduler;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class SchedulerTests(StandInServerFixture fixture)
{
    [Fact]
    public async Task Agent_RegistersWithTheStandIn_AndServesItsTasksCancelsLogsAndPluginLoads()
    {
        // SlotsCount 3 and the Tcp and Udp plugins come from the conf file and the plugin copies
        // that the fixture makes before the agent starts.
        var info = fixture.Collected.Agents.Values.Single(x => x.Name == StandInServerFixture.AgentName);
        Assert.Equal(3, info.SlotsCount);
        Assert.False(string.IsNullOrEmpty(info.Hostname));
        Assert.False(string.IsNullOrEmpty(info.Ip));
        Assert.Equal(["Tcp", "Udp"], info.Plugins.Select(x => x.Name).Order());
        Assert.All(info.Plugins, x => Assert.Equal("1.0.0.0", x.Version));

        var echo = await fixture.RunTask(new { script = "jobs:\n  - name: greet\n    steps:\n      - run: echo hi" });
        Assert.Equal(AgentTaskExecutingStatuses.Completed, echo.Status);
        Assert.Contains("Job greet was started.", echo.Output);
        Assert.EndsWith("Job greet ended: Success.", echo.Output);
        // The metrics reporters write to the console, so stdout is swapped for a writer while
        // every report runs and is restored in finally even if a report throws.
        var console = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(console);
        try
        {
            await Task.WhenAll(fixture.Agent.Services.GetRequiredService<IMetricsRoot>().ReportRunner.RunAllAsync());
        }
        finally
        {
            Console.SetOut(stdout);
        }
        Assert.Contains("Tasks received", console.ToString());

        var response = await fixture.Client.PostAsJsonAsync("control/tasks", new { script = "jobs:\n  - steps:\n      - run: sleep 30" });
        var sleeping = (await response.Content.ReadFromJsonAsync<Dictionary<string, Guid>>())!["id"];
        // Gives the agent time to start the sleep before the cancel request reaches it.
        await Task.Delay(500);
        await fixture.Client.PostAsync($"control/tasks/{sleeping}/cancel", null);
        await StandInServerFixture.WaitFor(() => fixture.Collected.Results.ContainsKey(sleeping));
        Assert.Equal("Agent task was cancelled.", fixture.Collected.Results[sleeping].Message);

        // Agent.HttpPlugin is copied only now, so the load request must pick up a plugin that was
        // absent at start.
        fixture.CopyPlugin("Agent.HttpPlugin");
        await fixture.Client.PostAsync("control/plugins/Agent.HttpPlugin", null);
        await Task.Delay(500);
        // The quadruple braces in the interpolated string yield {{ _outputs.statusCode }} and {{
        // _outputs.responseData.version }} in the script, which are filled from the plugin's
        // outputs into the stored values.
        var plugin = await fixture.RunTask(new
        {
            script = $"jobs:\n  - steps:\n      - plugin: httpPlugin\n        with:\n          url: {fixture.BaseUri}api/pl/agents/scheduler/version\n          insecure: true\n        store:\n          code: \"{{{{ _outputs.statusCode }}}}\"\n          version: \"{{{{ _outputs.responseData.version }}}}\""
        });
        Assert.Equal("200", plugin.StoredValues["code"]?.ToString());
        Assert.Equal("1.1.0", plugin.StoredValues["version"]?.ToString());

        // Agent logs go out every 200 ms SendInterval, so the registration message is polled for.
        await StandInServerFixture.WaitFor(() => fixture.Collected.AgentLogs.Any(x => x.Value.StartsWith("The agent was registered")));
    }
}
