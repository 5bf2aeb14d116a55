using Agent.HttpPlugin.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Abstractions.Exceptions;
using Ixtalor.Plugins.Abstractions.Extensions;
using Ixtalor.Plugins.Abstractions.Models;

namespace Agent.HttpPlugin;

public class PluginTaskBootstrap : IPluginTaskBootstrap
{
    private const string Name = "Http Plugin";
    private const string Command = "httpPlugin";

    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategy));
    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<PluginTaskStrategy>();
    }
}
