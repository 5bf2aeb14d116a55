namespace Agent.Common.Models.AgentTaskArtifacts;

/// <summary>
/// The request an artifact is sent to an API with.
/// </summary>
public class ApiRequestSettings
{
    /// <summary>
    /// Defaults to a JSON POST. Headers and QueryParams start empty rather than null.
    /// </summary>
    public string Method { get; set; } = "POST";

    public string Uri { get; set; } = string.Empty;

    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

    public IDictionary<string, string> QueryParams { get; set; } = new Dictionary<string, string>();

    public string MediaType { get; set; } = "application/json";
}
