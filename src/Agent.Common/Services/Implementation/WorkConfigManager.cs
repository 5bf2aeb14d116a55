using System.Text.Json;
using Agent.Common.Configuration;
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Mapster;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Agent.Common.Services.Implementation;

/// <inheritdoc />
public class WorkConfigManager : IWorkConfigManager
{
    /// <summary>
    /// Stores work configs as one JSON file per config and hands each full set to the start queue.
    /// </summary>
    private const string FilePattern = "*.json";

    private readonly string _path;
    private readonly IWorkConfigToStartQueue _queue;
    private readonly ILogger<WorkConfigManager> _logger;
    private readonly object _lock = new();

    public WorkConfigManager(IOptions<Settings> settings, IWorkConfigToStartQueue queue, ILogger<WorkConfigManager> logger)
    {
        _path = settings.Value.WorkConfigs.Path;
        _queue = queue;
        _logger = logger;
    }

    /// <inheritdoc />
    public void Update(IEnumerable<WorkConfigInfo> workConfigs)
    {
        // Mapping is done before taking the lock, so the lock covers only file I/O.
        var configs = workConfigs.Select(x => x.Adapt<AgentTaskInfo>()).ToList();

        lock (_lock)
        {
            // The saved set is replaced, not merged: every existing file is deleted, so configs
            // absent from the new list disappear. Files are named by Id, so a duplicate Id keeps
            // the last one.
            var directory = Directory.CreateDirectory(_path);
            foreach (var file in directory.GetFiles(FilePattern))
            {
                file.Delete();
            }

            foreach (var config in configs)
            {
                File.WriteAllText(Path.Combine(directory.FullName, $"{config.Id}.json"),
                    JsonSerializer.Serialize(config.Adapt<AgentLocalWorkConfig>()));
            }
        }

        _logger.LogInformation("{Count} work configs were saved.", configs.Count);
        // The whole list is enqueued after the lock is released, even when it is empty.
        _queue.Enqueue(configs);
    }

    /// <inheritdoc />
    public void StartSaved()
    {
        List<AgentTaskInfo> configs;
        lock (_lock)
        {
            // The lock keeps this from reading files while Update is halfway through rewriting
            // them. A missing directory yields an empty list, which is still enqueued.
            configs = Directory.Exists(_path)
                ? Directory.GetFiles(_path, FilePattern)
                    .Select(x => JsonSerializer.Deserialize<AgentLocalWorkConfig>(File.ReadAllText(x))!)
                    .ToList<AgentTaskInfo>()
                : [];
        }

        _logger.LogInformation("{Count} saved work configs were read.", configs.Count);
        _queue.Enqueue(configs);
    }
}
