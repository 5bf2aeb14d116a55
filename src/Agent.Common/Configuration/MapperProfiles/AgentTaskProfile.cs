/*
 * Mapster mappings from YAML engine output to scheduler task types.
 */
using Agent.Common.Models.AgentTaskArtifacts;
using Mapster;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.Yaml;

namespace Agent.Common.Configuration.MapperProfiles;

public class AgentTaskProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Every mapped result is marked Completed. Message, GlobalStorage and Output are skipped
        // and keep the destination's defaults.
        config.NewConfig<YamlResult, AgentTaskResult>()
            .Map(dst => dst.Status, _ => AgentTaskExecutingStatuses.Completed)
            .Ignore(dst => dst.Message)
            .Ignore(dst => dst.GlobalStorage)
            .Ignore(dst => dst.Output);

        // Artifact, send-settings and API-request types map member by member, matched by name.
        config.NewConfig<YamlArtifact, AgentTaskArtifact>();
        config.NewConfig<YamlSendSettings, AgentTaskSendSettings>();
        config.NewConfig<YamlApiRequestSettings, ApiRequestSettings>();
    }
}
