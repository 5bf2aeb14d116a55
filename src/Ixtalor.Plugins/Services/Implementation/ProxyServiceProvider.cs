/*
 * Wraps a container built once from the given collection and forwards lookups to it, so plugins
 * can reach only the host services registered for the proxy.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixtalor.Plugins.Abstractions.Services;

namespace Ixtalor.Plugins.Services.Implementation;

public class ProxyServiceProvider : IProxyServiceProvider
{
    private readonly IServiceProvider _serviceProvider;

    public ProxyServiceProvider(IServiceCollection serviceCollection)
    {
        _serviceProvider = serviceCollection.BuildServiceProvider();
    }

    public object? GetService(Type serviceType)
    {
        return _serviceProvider.GetService(serviceType);
    }
}
