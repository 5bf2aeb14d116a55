using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Plugins.Configuration;

/// <summary>
/// Bound from the whole configuration passed to AddPluginLoaderContext, then adjusted by its setup
/// action. Path is combined with the current directory, so an empty Path means that directory.
/// </summary>
public class PluginOptions
{
    /// <summary>
    /// Plugin's directories folder path
    /// </summary>
    public string Path { get; set; } = string.Empty;
    
    /// <summary>
    /// Dictionary of packages, which should be replaced if the plugin has a higher version.
    /// </summary>
    /// <example>
    /// "x = y"
    ///
    /// x - AssemblyName.Name;
    /// 
    /// y - Plugin dependency name (Do not use the .dll extension).
    /// </example>
    public IReadOnlyDictionary<string, string> ReplacingAssemblies { get; set; } =
        new Dictionary<string, string>();
    
    /// <summary>
    /// List of blacklisted commands.
    /// </summary>
    public IEnumerable<string> Blacklist { get; set; } = Array.Empty<string>();
    
    public Action<IServiceProvider, IServiceCollection>? ConfigurePluginServices { get; set; }
    public Action<IServiceProvider, IServiceCollection>? ConfigureProxyPluginServices { get; set; }
}
