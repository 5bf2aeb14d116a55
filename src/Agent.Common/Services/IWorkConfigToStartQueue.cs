using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Agent.Common.Services;

/// <summary>
/// Sets of work configs to run, in place of the running set.
/// </summary>
public interface IWorkConfigToStartQueue
{
    void Enqueue(IReadOnlyCollection<AgentTaskInfo> workConfigs);

    ValueTask<IReadOnlyCollection<AgentTaskInfo>> Dequeue(CancellationToken cancellationToken);
}
