/*
 * Holds what plugin loading needs: the service collection, the configuration, the bound plugin
 * options, an optional per-plugin service hook, and every assembly listed in the application's
 * runtime dependency context.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyModel;
using Ixtalor.Plugins.Configuration;

namespace Ixtalor.Plugins.DependencyInjection;

public class PluginContextBuilder : IPluginContextBuilder
{
    public IServiceCollection Services { get; }
    public IConfiguration Configuration { get; }
    
    public required PluginOptions PluginOptions { get; init; }
    
    public IEnumerable<Assembly> RuntimeAssemblies { get; }

    /// <summary>
    /// Custom service configuration delegate.
    /// </summary>
    public Action<IServiceCollection>? ConfigurePluginServices { get; set; }
    
    public PluginContextBuilder(IConfiguration configuration)
    {
        Services = new ServiceCollection();
        Configuration = configuration;
        RuntimeAssemblies = GetRuntimeAssemblies();
    }
    
    public PluginContextBuilder(IServiceCollection services, IConfiguration configuration)
    {
        Services = services;
        Configuration = configuration;
        RuntimeAssemblies = GetRuntimeAssemblies();
    }
    
    /// <summary>
    /// Runs Assembly.Load on each runtime assembly name for the current platform string, such as
    /// "Win32NT" or "Unix". If no default dependency context exists, the list is empty. A load
    /// failure here makes the constructor throw.
    /// </summary>
    private static List<Assembly> GetRuntimeAssemblies()
    {
        var platform = Environment.OSVersion.Platform.ToString();
        var runtimeAssemblyNames = DependencyContext.Default?.GetRuntimeAssemblyNames(platform) ?? [];

        return runtimeAssemblyNames
            .Select(Assembly.Load)
            .Distinct()
            .ToList();
    }
}
