namespace Agent.Common.Models;

/// <summary>
/// Task settings read from its global storage.
/// </summary>
public class CommonTaskConfiguration
{
    /// <summary>
    /// Task timeout, seconds.
    /// </summary>
    public int Timeout { get; set; }
}
