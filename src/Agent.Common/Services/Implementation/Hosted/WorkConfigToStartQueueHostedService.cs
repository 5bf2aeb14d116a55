using System.Collections.Concurrent;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Agent.Common.Services.Implementation.Hosted;

/// <summary>
/// Runs each queued work config as a continuous task, cancelling the run of a config that is replaced or removed.
/// </summary>
public class WorkConfigToStartQueueHostedService : BackgroundService
{
    private readonly IWorkConfigToStartQueue _queue;
    private readonly ITaskExecutor _taskExecutor;
    private readonly ILogger<WorkConfigToStartQueueHostedService> _logger;
    private readonly ConcurrentDictionary<long, (Guid TaskEventId, string Script)> _running = new();

    public WorkConfigToStartQueueHostedService(
        IWorkConfigToStartQueue queue,
        ITaskExecutor taskExecutor,
        ILogger<WorkConfigToStartQueueHostedService> logger)
    {
        _queue = queue;
        _taskExecutor = taskExecutor;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var configs = (await _queue.Dequeue(stoppingToken)).ToDictionary(x => x.Id);

                foreach (var (id, run) in _running.ToList())
                {
                    if (!configs.TryGetValue(id, out var config) || config.Script != run.Script)
                    {
                        _logger.LogInformation("Work config {Id} is stopped.", id);
                        _running.TryRemove(id, out _);
                        _taskExecutor.CancelTask(run.TaskEventId);
                    }
                }

                foreach (var config in configs.Values.Where(x => !_running.ContainsKey(x.Id)))
                {
                    var taskEvent = new AgentTaskEvent { Id = Guid.NewGuid(), TaskInfo = config };
                    _running[config.Id] = (taskEvent.Id, config.Script);
                    _ = Run(taskEvent);
                }
            }
        }
        finally
        {
            foreach (var run in _running.Values)
            {
                _taskExecutor.CancelTask(run.TaskEventId);
            }
        }
    }

    private async Task Run(AgentTaskEvent taskEvent)
    {
        _logger.LogInformation("Work config {Id} is started.", taskEvent.TaskInfo.Id);
        try
        {
            await Task.Run(() => _taskExecutor.ExecuteContinuously(taskEvent));
        }
        catch (Exception e)
        {
            _logger.LogWarning("Work config {Id} ended. Details: {Message}", taskEvent.TaskInfo.Id, e.Message);
        }
        finally
        {
            _running.TryRemove(KeyValuePair.Create(taskEvent.TaskInfo.Id, (taskEvent.Id, taskEvent.TaskInfo.Script)));
        }
    }
}
