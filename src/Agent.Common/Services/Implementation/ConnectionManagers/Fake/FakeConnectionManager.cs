using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Microsoft.Extensions.Logging;

namespace Agent.Common.Services.Implementation.ConnectionManagers.Fake;

/// <summary>
/// The manager the agent runs on when the scheduler cannot be reached: it sends nothing.
/// </summary>
public class FakeConnectionManager : ConnectionManager
{
    private readonly ILogger<FakeConnectionManager> _logger;

    public FakeConnectionManager(ILogger<FakeConnectionManager> logger)
    {
        _logger = logger;
    }

    public override Task Start(CancellationToken cancellationToken)
    {
        _logger.LogWarning("The agent runs without the scheduler: only its saved work configs run.");
        return Task.CompletedTask;
    }

    public override Task SendLogs(IEnumerable<AgentLog> logs, CancellationToken cancellationToken) => Task.CompletedTask;
}
