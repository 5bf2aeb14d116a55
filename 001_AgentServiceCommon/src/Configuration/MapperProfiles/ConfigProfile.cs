using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Mapster;

namespace Agent.Common.Configuration.MapperProfiles;

public class ConfigProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<WorkConfigInfo, AgentTaskInfo>()
            .Ignore(dst => dst.Variables)
            .Ignore(dst => dst.Labels)
            .Ignore(dst => dst.GlobalStorage)
            .Ignore(dst => dst.HolderInfo);

        config.NewConfig<AgentTaskInfo, AgentLocalWorkConfig>();
    }
}
