using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixtalor.Plugins.Configuration;

namespace Ixtalor.Plugins.DependencyInjection;

/// <summary>
/// What plugins are loaded with.
/// </summary>
public interface IPluginContextBuilder
{
    IConfiguration Configuration { get; }

    PluginOptions PluginOptions { get; }

    /// <summary>
    /// The application's own assemblies, searched for system plugins.
    /// </summary>
    IEnumerable<Assembly> RuntimeAssemblies { get; }

    /// <summary>
    /// Custom service configuration delegate.
    /// </summary>
    Action<IServiceCollection>? ConfigurePluginServices { get; set; }
}
