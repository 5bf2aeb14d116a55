using System.Text.Json.Nodes;
using Agent.Common.Exceptions;
using Agent.Common.Services;
using App.Metrics;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class TaskExecutionTests(StandInServerFixture fixture)
{
    private ITaskExecutor Executor => fixture.Agent.Services.GetRequiredService<ITaskExecutor>();

    private static AgentTaskEvent Task(string script, int? timeout = null, params AgentTaskVariable[] variables) => new()
    {
        Id = Guid.NewGuid(),
        TaskInfo = new AgentTaskInfo
        {
            Script = script,
            Variables = [.. variables],
            GlobalStorage = new AgentTaskGlobalStorage { Value = timeout == null ? null : new JsonObject { ["timeout"] = timeout } }
        }
    };

    [Fact]
    public async Task ShellScript_Completes_WithItsLogInOutput_AndIsCounted()
    {
        var result = await Executor.Execute(Task("jobs:\n  - name: greet\n    steps:\n      - run: echo hi"));

        Assert.Equal(AgentTaskExecutingStatuses.Completed, result.Status);
        Assert.Contains("[INF] Job greet was started.", result.Output);
        var counters = fixture.Agent.Services.GetRequiredService<IMetricsRoot>().Snapshot.Get().Contexts
            .SelectMany(x => x.Counters).Select(x => x.Name);
        Assert.Contains(counters, x => x.StartsWith("Tasks received"));
    }

    [Fact]
    public async Task IterativeVariable_RunsOncePerItem_AndReportsSuccess()
    {
        var file = Path.GetTempFileName();
        var result = await Executor.Execute(Task($"jobs:\n  - steps:\n      - run: echo {{{{ item }}}} >> {file}", null,
            new AgentTaskVariable { Name = "item", Value = new JsonArray("a", "b", "c"), Iterative = true }));

        Assert.Equal(AgentTaskExecutingStatuses.Success, result.Status);
        Assert.Equal(["a", "b", "c"], File.ReadAllLines(file));
    }

    [Fact]
    public async Task FailingCommand_EndsExecutionFailed_WithItsMessage()
    {
        var result = await Executor.Execute(Task("jobs:\n  - steps:\n      - run: ls /no/such/dir"));

        Assert.Equal(AgentTaskExecutingStatuses.ExecutionFailed, result.Status);
        Assert.Contains("No such file or directory", result.Message);
    }

    [Fact]
    public async Task TimeoutAndCancel_EndTheTask_AsCancelled()
    {
        var timedOut = await Executor.Execute(Task("jobs:\n  - steps:\n      - run: sleep 20", timeout: 1));

        var sleeping = Task("jobs:\n  - steps:\n      - run: sleep 20");
        var running = Executor.Execute(sleeping);
        await System.Threading.Tasks.Task.Delay(500);
        Executor.CancelTask(sleeping.Id);
        var cancelled = await running;

        Assert.Equal("Agent task was cancelled.", timedOut.Message);
        Assert.Equal("Agent task was cancelled.", cancelled.Message);
        Assert.Equal(AgentTaskExecutingStatuses.ExecutionFailed, cancelled.Status);
    }

    [Fact]
    public async Task TaskBeyondTheSlots_ThrowsSlotsOverflowException()
    {
        var sleeping = Enumerable.Range(0, Executor.FreeSlotsCount).Select(_ => Task("jobs:\n  - steps:\n      - run: sleep 20")).ToList();
        var running = sleeping.Select(Executor.Execute).ToList();

        await Assert.ThrowsAsync<SlotsOverflowException>(() => Executor.Execute(Task("jobs:\n  - steps:\n      - run: echo late")));

        sleeping.ForEach(x => Executor.CancelTask(x.Id));
        await System.Threading.Tasks.Task.WhenAll(running);
    }
}
