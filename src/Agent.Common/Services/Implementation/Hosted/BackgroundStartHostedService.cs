using Agent.Common.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent.Common.Services.Implementation.Hosted;

/// <summary>
/// Starts the saved work configs, then connects to the scheduler and registers the agent,
/// or runs on the fake connection manager when the scheduler cannot be reached.
/// </summary>
public class BackgroundStartHostedService : BackgroundService
{
    private readonly IConnectionManagerRepository _connectionManagerRepository;
    private readonly IWorkConfigManager _workConfigManager;
    private readonly ILogger<BackgroundStartHostedService> _logger;

    public BackgroundStartHostedService(
        IConnectionManagerRepository connectionManagerRepository,
        IWorkConfigManager workConfigManager,
        ILogger<BackgroundStartHostedService> logger)
    {
        _connectionManagerRepository = connectionManagerRepository;
        _workConfigManager = workConfigManager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _workConfigManager.StartSaved();

        try
        {
            var connectionManager = await _connectionManagerRepository.Get();
            await connectionManager.Start(stoppingToken);
        }
        catch (Exception e) when (!stoppingToken.IsCancellationRequested)
        {
            _logger.LogError("The scheduler is not available. Details: {Message}", e.Message);
            await _connectionManagerRepository.Fake.Start(stoppingToken);
        }
    }
}
