using Ixtalor.Plugins.Abstractions.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixtalor.Plugins.Abstractions;

/// <summary>
/// Registers a plugin task: the entry point the plugin loader looks for in a plugin assembly.
/// </summary>
public interface IPluginTaskBootstrap
{
    /// <summary>
    /// The plugin task: its name, command and strategy type.
    /// </summary>
    PluginTask PluginTask { get; }

    /// <summary>
    /// Registers the plugin's services (its strategy among them).
    /// </summary>
    /// <param name="services">The plugin's service collection.</param>
    /// <param name="configuration">The host's configuration.</param>
    void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
}
