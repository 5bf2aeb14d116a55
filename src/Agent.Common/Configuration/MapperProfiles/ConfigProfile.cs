/*
 * Mapster mappings that turn server work configs into task info, and task info into local work
 * configs.
 */
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;
using Mapster;
using System.Text.Json.Nodes;

namespace Agent.Common.Configuration.MapperProfiles;

public class ConfigProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Variables, Labels, GlobalStorage and HolderInfo are not copied from the work config, so
        // the new task info keeps its own defaults for them.
        config.NewConfig<WorkConfigInfo, AgentTaskInfo>()
            .Ignore(dst => dst.Variables)
            .Ignore(dst => dst.Labels)
            .Ignore(dst => dst.GlobalStorage)
            .Ignore(dst => dst.HolderInfo);

        config.NewConfig<AgentTaskInfo, AgentLocalWorkConfig>();

        // JSON nodes (variable values, global storage) have no default constructor: they are cloned
        config.NewConfig<JsonNode, JsonNode>().MapWith(src => src == null ? null : src.DeepClone());
    }
}
