/*
 * Keeps loaded plugins keyed by command and runs a plugin's strategy in a new scope of that
 * plugin's own container. The first entry for a command wins, both in the constructor and in
 * AddPlugins. Command lookups refuse blacklisted plugins, but name lookups do not check that flag.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Exceptions;
using Ixtalor.Plugins.Models;

// ReSharper disable SuggestBaseTypeForParameterInConstructor

namespace Ixtalor.Plugins.Services.Implementation;

internal class PluginManager : IPluginManager
{
    private readonly Dictionary<string, PluginInfo> _plugins = new();
    
    public PluginManager(IEnumerable<PluginInfo> plugins)
    {
        // Duplicate commands are reduced to the first one before building the dictionary. For
        // example, two plugins with command "build" leave only the earlier one. Keys are
        // case-sensitive.
        _plugins = plugins
            .GroupBy(x => x.PluginTask.Command)
            .Select(x => x.First())
            .ToDictionary(x => x.PluginTask.Command);
    }

    public IEnumerable<PluginInfo> Plugins => _plugins.Values;
    
    public PluginInfo GetPluginByName(string name)
    {
        // This is a linear scan by display name, and it may return a blacklisted plugin.
        var pluginInfo = Plugins.FirstOrDefault(x => x.PluginTask.Name == name);
        
        if (pluginInfo is null)
            throw new PluginNotFoundException(name);

        return pluginInfo;
    }

    public PluginInfo GetPluginByCommand(string command)
    {
        if (!_plugins.TryGetValue(command, out var pluginInfo) || pluginInfo.Blacklisted)
            throw new PluginNotFoundException(command);

        return pluginInfo;
    }

    public void AddPlugin(PluginInfo plugin)
    {
        AddPlugins([plugin]);
    }
    public void AddPlugins(IEnumerable<PluginInfo> plugins)
    {
        foreach (var pluginInfo in plugins)
        {
            // An existing command is never overwritten.
            _plugins.TryAdd(pluginInfo.PluginTask.Command, pluginInfo);
        }
    }

    public async Task<IDictionary<string, object>> RunPlugin(
        PluginInfo plugin,
        IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken = default)
    {
        // The scope is disposed only after the awaited run ends, so scoped services last for the
        // whole run.
        using var scope = plugin.ServiceProvider.CreateScope();
        var strategy = GetStrategy<IPluginTaskStrategy>(plugin, scope);
        
        return await strategy.Run(variables, securedVariables, cancellationToken);
    }
    
    public async Task RunPlugin(
        PluginInfo plugin,
        IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken = default)
    {
        using var scope = plugin.ServiceProvider.CreateScope();
        var strategy = GetStrategy<IPluginTaskCallbackStrategy>(plugin, scope);
        await strategy.Run(variables, securedVariables, callback, cancellationToken);
    }
    
    private static T GetStrategy<T>(PluginInfo plugin, IServiceScope scope)
    {
        var strategyType = plugin.PluginTask.ProcessorStrategyType;
        var strategyObj = scope.ServiceProvider.GetService(strategyType);
        
        // Both an unregistered strategy type (null) and one that doesn't implement T end up here.
        if (strategyObj is not T strategy)
        {
            throw new PluginStrategyNotFound(strategyType, plugin.PluginTask.Name);
        }
        
        return strategy;
    }
}
