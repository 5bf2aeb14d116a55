/*
 * Builds the variables for a task event: the base class's common variables plus agent name,
 * hostname and address. The agent values are read once in the constructor.
 */
namespace Agent.Default.Services.Implementation;

using Agent.Common.Abstract;
using Agent.Common.Services;

/// <inheritdoc />
public class SystemVariableRepository : SystemVariableRepositoryBase
{
    private readonly string _hostname;
    private readonly Ixtalor.Core.Models.Agents.Scheduler.AgentInfo _agentInfo;

    /// <inheritdoc />
    public SystemVariableRepository(IAgentInfoManager agentInfoManager)
    {
        _hostname = agentInfoManager.GetHostname();
        _agentInfo = agentInfoManager.GetInfo();
    }

    /// <inheritdoc />
    public override Dictionary<string, object> GetSystemVars(Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents.AgentTaskEvent taskEvent)
    {
        var variables = GetCommonVars(taskEvent);

        // Dictionary.Add throws if GetCommonVars already returned any of these three keys.
        variables.Add("agentName", _agentInfo.Name);

        variables.Add("hostname", _hostname);

        variables.Add("hostAddress", _agentInfo.Ip);

        return variables;
    }
}
