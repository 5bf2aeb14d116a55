using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Agent.Common.Services.Implementation.ConnectionManagers;

/// <summary>
/// The agent's connection to the scheduler.
/// </summary>
public abstract class ConnectionManager
{
    /// <summary>
    /// Connects to the scheduler and registers the agent.
    /// </summary>
    /// <exception cref="Exceptions.ConnectionFailedException">The scheduler cannot be reached.</exception>
    /// <exception cref="Exceptions.RegistrationFailedException">The scheduler did not register the agent.</exception>
    public abstract Task Start(CancellationToken cancellationToken);

    /// <summary>
    /// Sends the agent's log lines.
    /// </summary>
    public abstract Task SendLogs(IEnumerable<AgentLog> logs, CancellationToken cancellationToken);
}
