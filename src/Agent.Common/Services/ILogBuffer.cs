using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Agent.Common.Services;

/// <summary>
/// Collects the agent's and its tasks' log lines.
/// </summary>
public interface ILogBuffer
{
    /// <summary>
    /// Adds a line; with a task event id it also goes into that task's output.
    /// </summary>
    void AddLog(Guid? taskEventId, string log, AgentLogLineTypes type, DateTimeOffset timestamp);

    void AddLogs(ICollection<AgentLogLine> logs);

    /// <summary>
    /// Takes the lines collected since the last fetch.
    /// </summary>
    Task<IEnumerable<AgentLog>> FetchLogs();

    /// <summary>
    /// Takes a task's output.
    /// </summary>
    string GetOutput(Guid taskEventId);
}
