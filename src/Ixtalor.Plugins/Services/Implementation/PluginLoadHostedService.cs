/*
 * Loads all plugins during the host's StartingAsync phase, before any hosted service's StartAsync
 * runs. It first builds one proxy container from ConfigureProxyPluginServices and the host
 * provider. It then sets the builder's per-plugin hook to run ConfigurePluginServices and register
 * that single proxy instance. Later loads through PluginLoader reuse the same builder and so get
 * the same hook.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions.Services;
using Ixtalor.Plugins.DependencyInjection;
using Ixtalor.Plugins.Helpers;

namespace Ixtalor.Plugins.Services.Implementation;

public class PluginLoadHostedService : IHostedLifecycleService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PluginLoadHostedService> _logger;
    private readonly IPluginContextBuilder _pluginContextBuilder;
    private readonly IPluginManager _pluginManager;
    
    public PluginLoadHostedService(
        IServiceProvider serviceProvider,
        ILogger<PluginLoadHostedService> logger, 
        IPluginContextBuilder pluginContextBuilder,
        IPluginManager pluginManager)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _pluginContextBuilder = pluginContextBuilder;
        _pluginManager = pluginManager;
    }

    public Task StartingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var proxyServices = new ServiceCollection();
            // The proxy container is built once, and every plugin gets that same instance as a
            // singleton.
            _pluginContextBuilder.PluginOptions.ConfigureProxyPluginServices?.Invoke(_serviceProvider, proxyServices);
            var proxyServiceProvider = new ProxyServiceProvider(proxyServices);
            // Setting this replaces any hook already on the builder, so it must be set before
            // LoadAssemblies reads it.
            _pluginContextBuilder.ConfigurePluginServices = services =>
            {
                _pluginContextBuilder.PluginOptions.ConfigurePluginServices?.Invoke(_serviceProvider, services);
                services.AddSingleton<IProxyServiceProvider>(proxyServiceProvider);
            };
            AssemblyHelper.LoadAssemblies(_pluginContextBuilder, _pluginManager, _logger);
        }
        catch (Exception e)
        {
            // Only the message is logged and startup goes on, so a failed load leaves the manager
            // without plugins instead of stopping the host.
            _logger.LogError("Error while loading plugins. Details: {Message}", e.Message);
        }

        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StoppingAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StoppedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
