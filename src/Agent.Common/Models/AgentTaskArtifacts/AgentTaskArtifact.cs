namespace Agent.Common.Models.AgentTaskArtifacts;

/// <summary>
/// An artifact of a task, to be sent on.
/// </summary>
public class AgentTaskArtifact
{
    public string? Type { get; set; }

    public object? Data { get; set; }

    /// <summary>
    /// Starts as empty send settings, so SendTo is not null unless set so.
    /// </summary>
    public AgentTaskSendSettings SendTo { get; set; } = new();
}
