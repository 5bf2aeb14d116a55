using Ixtalor.Core.Models.Agents.Scheduler;

namespace Agent.Common.Services;

/// <summary>
/// Gives what the agent registers with.
/// </summary>
public interface IAgentInfoManager
{
    string GetHostname();

    AgentInfo GetInfo();
}
