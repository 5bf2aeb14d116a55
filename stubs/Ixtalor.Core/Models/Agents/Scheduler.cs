// Stand-in for Ixtalor.Core's scheduler contract models: the members the agent and the stand-in server use.
using System.Text.Json.Nodes;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;

namespace Ixtalor.Core.Models.Agents.Scheduler
{
    /// <summary>
    /// What an agent registers with.
    /// </summary>
    public class AgentInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IEnumerable<string> Labels { get; set; } = [];
        public int SlotsCount { get; set; }
        public string Version { get; set; }
        public string Hostname { get; set; }
        public string Ip { get; set; }
        public IEnumerable<SchedulerAgentPlugin> Plugins { get; set; } = [];
        public string ConnectConfigName { get; set; }
        public string ConnectConfigContent { get; set; }
    }

    public class SchedulerAgentPlugin
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class AgentTaskResult
    {
        public AgentTaskExecutingStatuses Status { get; set; }
        public string? Message { get; set; }
        public string? Output { get; set; }
        public JsonNode? GlobalStorage { get; set; }
        public IDictionary<string, object?> StoredValues { get; set; } = new Dictionary<string, object?>();
    }

    public enum AgentTaskExecutingStatuses
    {
        Success,
        ExecutedWithWarnings,
        ExecutionFailed,
        Completed
    }

    public enum AgentTaskScriptTypes
    {
        TaskExchange
    }
}

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents
{
    public class AgentTaskEvent
    {
        public Guid Id { get; set; }
        public AgentTasksInfo.AgentTaskInfo TaskInfo { get; set; } = new();
    }

    /// <summary>
    /// The result of a task event, sent back to the scheduler.
    /// </summary>
    public class AgentTaskResultEvent : AgentTaskResult
    {
        public Guid TaskEventId { get; set; }

        public AgentTaskResultEvent()
        {
        }

        public AgentTaskResultEvent(AgentTaskEvent taskEvent, AgentTaskResult result)
        {
            TaskEventId = taskEvent.Id;
            Status = result.Status;
            Message = result.Message;
            Output = result.Output;
            GlobalStorage = result.GlobalStorage;
            StoredValues = result.StoredValues;
        }
    }
}

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo
{
    public class AgentTaskInfo
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string Script { get; set; } = string.Empty;
        public AgentTaskScriptTypes ScriptType { get; set; }
        public List<AgentTaskVariable> Variables { get; set; } = [];
        public long UserspaceId { get; set; }
        public AgentTaskHolderInfo? HolderInfo { get; set; }
        public AgentTaskGlobalStorage GlobalStorage { get; set; } = new();
        public IEnumerable<string> Labels { get; set; } = [];
    }

    public class AgentTaskVariable
    {
        public string Name { get; set; } = string.Empty;
        public JsonNode? Value { get; set; }
        public bool Iterative { get; set; }
    }

    public class AgentTaskGlobalStorage
    {
        public JsonNode? Value { get; set; }
    }
}

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders
{
    public class AgentTaskHolderInfo
    {
        public JsonObject Parameters { get; set; } = new();
    }
}

namespace Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs
{
    /// <summary>
    /// A work config: a script of continuous jobs the agent keeps running.
    /// </summary>
    public class WorkConfigInfo
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string Script { get; set; } = string.Empty;
        public AgentTaskScriptTypes ScriptType { get; set; }
        public long UserspaceId { get; set; }
    }
}

namespace Ixtalor.Core.Models.Agents.Scheduler.Logs
{
    public class AgentLog
    {
        public Guid AgentId { get; set; }
        public ICollection<AgentLogLine> OutputLines { get; set; } = [];
    }

    public class AgentLogLine
    {
        public Guid TaskEventId { get; set; }
        public AgentLogLineTypes Type { get; set; }
        public string Value { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public enum AgentLogLineTypes
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    public class CoordinatorKeyViewModel
    {
        public string Key { get; set; }
    }
}
