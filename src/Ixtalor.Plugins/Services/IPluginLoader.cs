namespace Ixtalor.Plugins.Services;

/// <summary>
/// Loads plugins at run time.
/// </summary>
public interface IPluginLoader
{
    /// <summary>
    /// Loads the plugin of a plugin folder (<c>&lt;path&gt;/&lt;Name&gt;.dll</c>).
    /// </summary>
    /// <param name="pluginPath">The plugin's folder.</param>
    void LoadPlugins(string pluginPath);
}
