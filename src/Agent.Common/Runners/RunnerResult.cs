using Agent.Common.Models.AgentTaskArtifacts;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Runners;

/// <summary>
/// The result of a run: the result event and the artifacts to send.
/// </summary>
public class RunnerResult
{
    /// <summary>
    /// Unset until assigned. Artifacts defaults to an empty collection.
    /// </summary>
    public AgentTaskResultEvent Event { get; set; }

    public IEnumerable<AgentTaskArtifact> Artifacts { get; set; } = [];
}
