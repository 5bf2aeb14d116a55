namespace Agent.Common.Models;

/// <summary>
/// The scheduler API version.
/// </summary>
public class SchedulerVersion
{
    /// <summary>
    /// An empty string unless set, so it is not null by default.
    /// </summary>
    public string Version { get; set; } = string.Empty;
}
