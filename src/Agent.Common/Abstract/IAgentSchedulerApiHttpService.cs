using Agent.Common.Models;

namespace Agent.Common.Abstract;

/// <summary>
/// The scheduler's HTTP API.
/// </summary>
public interface IAgentSchedulerApiHttpService
{
    /// <summary>
    /// Gets the scheduler API version.
    /// </summary>
    Task<SchedulerVersion> GetVersion();
}
