using Agent.UdpPlugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Abstractions.Models;

namespace Agent.UdpPlugin;

public class PluginTaskBootstrap : IPluginTaskBootstrap
{
    private const string Name = "Udp";
    private const string Command = "udp";

    /// <summary>
    /// Each read builds a new PluginTask; its strategy type must match the one registered below.
    /// </summary>
    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategy));

    /// <summary>
    /// Register services in catalog
    /// </summary>
    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        // Transient, so each resolve gets a fresh strategy.
        services.AddTransient<PluginTaskStrategy>();
    }
}
