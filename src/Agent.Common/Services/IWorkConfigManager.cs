using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;

namespace Agent.Common.Services;

/// <summary>
/// Keeps the work configs and has them started.
/// </summary>
public interface IWorkConfigManager
{
    /// <summary>
    /// Saves the configs the scheduler sent in place of the previous set, and queues them to start.
    /// </summary>
    void Update(IEnumerable<WorkConfigInfo> workConfigs);

    /// <summary>
    /// Queues the saved configs to start.
    /// </summary>
    void StartSaved();
}
