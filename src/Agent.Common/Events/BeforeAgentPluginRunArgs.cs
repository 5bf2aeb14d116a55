namespace Agent.Common.Events;

/// <summary>
/// A value type, so changes made to a copy do not reach the original. Mapster fills it from
/// BeforePluginRunArgs by member names.
/// </summary>
public struct BeforeAgentPluginRunArgs
{
    /// <summary>
    /// Название плагина
    /// </summary>
    public string PluginCommand { get; set; }
}
