namespace Agent.Common.Models.AgentTaskArtifacts;

/// <summary>
/// Where an artifact is sent: the system, or an API.
/// </summary>
public class AgentTaskSendSettings
{
    /// <summary>
    /// Null when the artifact goes to the system rather than to an API.
    /// </summary>
    public ApiRequestSettings? Api { get; set; }
}
