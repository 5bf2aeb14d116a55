/*
 * Scheduler helpers that trim task result text, map log levels to three-letter tags, and read a
 * task's global storage as a typed object.
 */
using Agent.Common.Configuration;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using System.Text.Json;

namespace Agent.Common.Extensions;

public static class SchedulerExtensions
{ 
	/// <summary>
	/// Changes the given result in place and returns it. Message and Output longer than 1000
	/// characters keep only their first 1000, so 1500 characters become 1000. Null, empty or
	/// shorter text stays unchanged.
	/// </summary>
	public static AgentTaskResult Compress(this AgentTaskResult result)
	{
		const int maxTextLength = 1000;

		if (!string.IsNullOrEmpty(result.Message) && result.Message.Length > maxTextLength)
			result.Message = result.Message.Substring(0, maxTextLength);

		if (!string.IsNullOrEmpty(result.Output) && result.Output.Length > maxTextLength)
			result.Output = result.Output.Substring(0, maxTextLength);

		return result;
	}
	
	public static string Convert(this AgentLogLineTypes logType)
    {
        // Any unlisted value falls back to "INF", the same tag as Info.
        return logType switch
        {
            AgentLogLineTypes.Debug => "DBG",
            AgentLogLineTypes.Info => "INF",
            AgentLogLineTypes.Warning => "WRN",
            AgentLogLineTypes.Error => "ERR",
            AgentLogLineTypes.Fatal => "FTL",
            _ => "INF",
        };
    }

    /// <summary>
    /// Returns null when the storage Value is null. Otherwise it deserializes with the given
    /// options or, failing that, the shared case-insensitive defaults.
    /// </summary>
    public static T? Storage<T>(this AgentTaskInfo taskInfo, JsonSerializerOptions? options = null) where T : class
    {
        var value = taskInfo.GlobalStorage.Value;
        return value == null
            ? null
            : JsonSerializer.Deserialize<T>(value,
                options ?? AppConstants.Defaults.SerializerOptions);
    }
}
