using Agent.Common.Services.Implementation.ConnectionManagers;

namespace Agent.Common.Services;

/// <summary>
/// Gives the connection manager that suits the scheduler's API version.
/// </summary>
public interface IConnectionManagerRepository
{
    /// <summary>
    /// Gets the manager for the scheduler's current API version.
    /// </summary>
    /// <exception cref="Exceptions.SchedulerException">The version is not supported.</exception>
    Task<ConnectionManager> Get();

    /// <summary>
    /// The manager that runs without the scheduler.
    /// </summary>
    ConnectionManager Fake { get; }
}
