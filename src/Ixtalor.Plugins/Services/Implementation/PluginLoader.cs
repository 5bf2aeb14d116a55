/*
 * Loads one plugin directory on demand and adds its plugins to the shared manager.
 */
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.DependencyInjection;
using Ixtalor.Plugins.Helpers;

namespace Ixtalor.Plugins.Services.Implementation;

internal class PluginLoader : IPluginLoader
{
    private readonly IPluginManager _pluginManager;
    private readonly IPluginContextBuilder _builder;
    private readonly ILogger<PluginLoader> _logger;

    public PluginLoader(ILogger<PluginLoader> logger, IPluginManager pluginManager, IPluginContextBuilder builder)
    {
        _pluginManager = pluginManager;
        _builder = builder;
        _logger = logger;
    }

    public void LoadPlugins(string pluginPath)
    {
        // This overload ignores ReplacingAssemblies, and exceptions reach the caller. If a command
        // is already registered, its new entry is silently skipped.
        var assemblies = AssemblyHelper.LoadPluginsFromDirectory(_builder, new DirectoryInfo(pluginPath), _logger);
        _pluginManager.AddPlugins(assemblies);
    }
}
