using Ixtalor.Plugins.Configuration;

namespace Ixtalor.YamlEngine.Configuration;

public class YamlEngineOptions
{
    /// <summary>
    /// Returns or sets the file storage directory.
    /// </summary>
    public string FileStorage { get; set; } = string.Empty;
    
    /// <summary>
    /// Starts as a new instance, so plugin settings are never null by default.
    /// </summary>
    public PluginOptions Plugins { get; set; } = new();
}
