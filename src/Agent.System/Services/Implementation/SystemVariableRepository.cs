/*
 * Supplies task variables for system agents by returning only the common variables the base class
 * builds from the task event.
 */
using System.Collections.Generic;
using Agent.Common.Abstract;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;

namespace Agent.System.Services.Implementation;

public class SystemVariableRepository : SystemVariableRepositoryBase
{
    public override Dictionary<string, object> GetSystemVars(AgentTaskEvent taskEvent)
    {
        return GetCommonVars(taskEvent);
    }
}
