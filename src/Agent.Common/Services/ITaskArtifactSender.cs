using Agent.Common.Models.AgentTaskArtifacts;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;

namespace Agent.Common.Services;

/// <summary>
/// Sends a task's artifacts to their destinations.
/// </summary>
public interface ITaskArtifactSender
{
    Task SendArtifacts(
        long userspaceId,
        AgentTaskHolderInfo holderInfo,
        IEnumerable<AgentTaskArtifact> artifacts,
        CancellationToken cancellationToken = default);
}
