using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Services;

/// <summary>
/// Runs the tasks the agent gets, each in a slot.
/// </summary>
public interface ITaskExecutor
{
    int FreeSlotsCount { get; }

    /// <summary>
    /// Cancels a running task.
    /// </summary>
    void CancelTask(Guid taskEventId);

    /// <summary>
    /// Runs a task once and returns its result.
    /// </summary>
    /// <exception cref="Exceptions.SlotsOverflowException">No slot is free.</exception>
    Task<AgentTaskResultEvent> Execute(AgentTaskEvent taskEvent);

    /// <summary>
    /// Runs a task continuously until it is cancelled.
    /// </summary>
    Task ExecuteContinuously(AgentTaskEvent taskEvent);
}
