/*
 * Turns a task's Timeout, given in seconds, into a TimeSpan. A null config or a value of zero or
 * less falls back to the default, so 45 gives 45 seconds and 0 gives defaultValue.
 */
using Agent.Common.Models;

namespace Agent.Common.Extensions;

public static class TaskConfigurationExtensions
{
    /// <summary>
    /// Извлекает актуальный Timeout из задачи
    /// </summary>
    public static TimeSpan GetTaskTimeout(this CommonTaskConfiguration? config, TimeSpan defaultValue)
    {
        if (config == null) return defaultValue;
        
        TimeSpan taskTimeout = defaultValue;
        var configValueSeconds = config.Timeout;
        if (configValueSeconds > 0)
            taskTimeout = TimeSpan.FromSeconds(configValueSeconds);

        return taskTimeout;
    }
}
