/*
 * Registers plugin support with the host. Options are bound from the given configuration, and
 * setupAction then adjusts them. Registrations are a builder singleton, a loader, an empty plugin
 * manager, and a hosted service that fills that manager at startup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixtalor.Plugins.Configuration;
using Ixtalor.Plugins.DependencyInjection;
using Ixtalor.Plugins.Services;
using Ixtalor.Plugins.Services.Implementation;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IPluginContextBuilder AddPluginLoaderContext(this IServiceCollection services,
        IConfiguration configuration)
    {
        return AddPluginLoaderContext(services, configuration, _ => { });
    }

    public static IPluginContextBuilder AddPluginLoaderContext(this IServiceCollection services,
        IConfiguration configuration,
        Action<PluginOptions> setupAction)
    {
        // Binding happens first, so values set in setupAction override the values from
        // configuration.
        var pluginOptions = configuration.Get<PluginOptions>() ?? new PluginOptions();
        setupAction(pluginOptions);

        // This builder has its own new ServiceCollection, so its Services property is not the
        // collection passed in here.
        var builder = new PluginContextBuilder(configuration)
        {
            PluginOptions = pluginOptions
        };

        // If this is called twice, the first builder and loader are kept, but the caller still
        // gets the new builder back.
        services.TryAddSingleton<IPluginContextBuilder>(builder);
        services.TryAddSingleton<IPluginLoader, PluginLoader>();
        services.AddSingleton<IPluginManager>(_ => new PluginManager([]));
        services.AddHostedService<PluginLoadHostedService>();

        return builder;
    }
}
