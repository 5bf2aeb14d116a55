using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Agent.Common.Configuration;

/// <summary>
/// A work config as the agent keeps it in a file under WorkConfigs:Path.
/// </summary>
public class AgentLocalWorkConfig : AgentTaskInfo
{
}
