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
        
        TimeSpan workConfigTimeout = defaultValue;
        var configValueMillisec = config.Timeout;
        if (configValueMillisec > 0)
            workConfigTimeout = TimeSpan.FromSeconds(configValueMillisec);

        return workConfigTimeout;
    }
}
