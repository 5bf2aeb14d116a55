/*
 * Mapster registration found by the assembly scan at startup. Plugin info maps to a scheduler
 * plugin record, taking its name from the plugin task and its version as text. Before-run args map
 * by matching member names.
 */
using Agent.Common.Events;
using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Plugins.Models;
using Ixtalor.YamlEngine.Models.YamlEventArgs;

namespace Agent.Common.Configuration.MapperProfiles;

public class AgentProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<PluginInfo, SchedulerAgentPlugin>()
            .Map(dst => dst.Name, src => src.PluginTask.Name)
            .Map(dst => dst.Version, src => src.Version.ToString());

        config.NewConfig<BeforePluginRunArgs, BeforeAgentPluginRunArgs>();
    }
}
