using Ixtalor.Plugins.Models;

namespace Ixtalor.Plugins.Services;

/// <summary>
/// Holds the loaded plugins and runs them.
/// </summary>
public interface IPluginManager
{
    IEnumerable<PluginInfo> Plugins { get; }

    PluginInfo GetPluginByName(string name);

    /// <summary>
    /// Gets a runnable plugin by its command.
    /// </summary>
    /// <exception cref="Exceptions.PluginNotFoundException">No such plugin, or it is blacklisted.</exception>
    PluginInfo GetPluginByCommand(string command);

    void AddPlugins(IEnumerable<PluginInfo> plugins);

    Task<IDictionary<string, object>> RunPlugin(
        PluginInfo plugin,
        IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken = default);

    Task RunPlugin(
        PluginInfo plugin,
        IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default);
}
