/*
 * Runs scripts straight through the fixture agent's ITaskExecutor, without the server. Checks
 * result statuses and messages for iterative variables, a failing command and a timeout. Also
 * checks slot counting: a task that cannot start must hand its slot back, and a task beyond the
 * free slots is refused.
 */
using System.Text.Json.Nodes;
using Agent.Common.Exceptions;
using Agent.Common.Services;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class TaskExecutionTests(StandInServerFixture fixture)
{
    private ITaskExecutor Executor => fixture.Agent.Services.GetRequiredService<ITaskExecutor>();

    /// <summary>
    /// Builds a task event with a new id; a timeout is placed in the global storage under timeout,
    /// and null leaves the storage value null. WorkConfigTests reuses it.
    /// </summary>
    internal static AgentTaskEvent Task(string script, int? timeout = null, params AgentTaskVariable[] variables) => new()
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
    public async Task IterativeVariable_RunsOncePerItem_AndReportsSuccess()
    {
        var file = Path.GetTempFileName();
        // The iterative variable has three items, so the step runs once per item in order and
        // appends a, b and c to the file.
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
    public async Task Timeout_EndsTheTask_AsCancelled()
    {
        // A timeout of 1 against sleep 20 ends the task with the same message as a cancel.
        var timedOut = await Executor.Execute(Task("jobs:\n  - steps:\n      - run: sleep 20", timeout: 1));

        Assert.Equal(AgentTaskExecutingStatuses.ExecutionFailed, timedOut.Status);
        Assert.Equal("Agent task was cancelled.", timedOut.Message);
    }

    [Fact]
    public async Task TaskThatCannotStart_GivesItsSlotBack()
    {
        var free = Executor.FreeSlotsCount;

        // Two iterative variables in one task make Execute throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Executor.Execute(Task("jobs:\n  - steps:\n      - run: echo {{ a }}", null,
            new AgentTaskVariable { Name = "a", Value = new JsonArray(1, 2), Iterative = true },
            new AgentTaskVariable { Name = "b", Value = new JsonArray(3, 4), Iterative = true })));
        var continuous = Task("continuous-jobs:\n  - steps:\n      - run: echo a");
        // Script type 1 for a continuous job makes ExecuteContinuously throw
        // NotImplementedException.
        continuous.TaskInfo.ScriptType = (AgentTaskScriptTypes)1;
        await Assert.ThrowsAsync<NotImplementedException>(() => Executor.ExecuteContinuously(continuous));

        // After both failures the free count must equal its value from before them.
        Assert.Equal(free, Executor.FreeSlotsCount);
    }

    [Fact]
    public async Task TaskBeyondTheSlots_ThrowsSlotsOverflowException()
    {
        // One sleeping task per free slot fills every slot; each Execute is started but not
        // awaited.
        var sleeping = Enumerable.Range(0, Executor.FreeSlotsCount).Select(_ => Task("jobs:\n  - steps:\n      - run: sleep 20")).ToList();
        var running = sleeping.Select(Executor.Execute).ToList();

        await Assert.ThrowsAsync<SlotsOverflowException>(() => Executor.Execute(Task("jobs:\n  - steps:\n      - run: echo late")));

        // Cancelling the sleepers and awaiting them frees the slots for the tests that follow.
        sleeping.ForEach(x => Executor.CancelTask(x.Id));
        await System.Threading.Tasks.Task.WhenAll(running);
    }
}
