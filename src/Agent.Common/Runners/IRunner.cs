using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Runners;

/// <summary>
/// Runs a task's script of one script type.
/// </summary>
public interface IRunner
{
    /// <summary>
    /// Runs the task once.
    /// </summary>
    Task<RunnerResult> Process(AgentTaskEvent taskEvent, CancellationToken cancellationToken);

    /// <summary>
    /// Runs the task's continuous jobs until cancelled.
    /// </summary>
    Task ProcessContinuously(AgentTaskEvent taskEvent, CancellationToken cancellationToken);
}
