using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.Common.Abstract;

/// <summary>
/// Gives the system variables a task runs with.
/// </summary>
public abstract class SystemVariableRepositoryBase
{
    /// <summary>
    /// Gets the system variables of a task.
    /// </summary>
    public abstract Dictionary<string, object> GetSystemVars(AgentTaskEvent taskEvent);

    /// <summary>
    /// Gets the variables every kind of agent gives: the task's own values.
    /// </summary>
    public Dictionary<string, object> GetCommonVars(AgentTaskEvent taskEvent)
    {
        // A null task name is stored as an empty string, so the taskName entry is never null.
        return new Dictionary<string, object>
        {
            ["taskId"] = taskEvent.TaskInfo.Id,
            ["taskName"] = taskEvent.TaskInfo.Name ?? string.Empty,
            ["taskEventId"] = taskEvent.Id,
            ["userspaceId"] = taskEvent.TaskInfo.UserspaceId
        };
    }
}
