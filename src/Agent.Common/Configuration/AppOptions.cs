namespace Agent.Common.Configuration;

/// <summary>
/// Process-wide mutable values with no synchronization. They are read at the moment a consumer
/// runs, so they should be set before the host builds its services.
/// </summary>
public static class AppOptions
{
    /// <summary>
    /// Флаг запуска с опцией "insecureConnect"
    /// </summary>
    public static bool IsInsecure { get; set; }

    public static Guid AgentId { get; set; }
}
