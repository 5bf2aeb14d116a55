/*
 * Builds a bare host with the plugin loader pointed at the built plugins folder and checks what
 * IPluginManager makes of it. Every plugin is listed; a blacklisted one stays listed but cannot be
 * found by command, and running a plugin that has no configuration throws.
 */
using Ixtalor.Plugins.Abstractions.Exceptions;
using Ixtalor.Plugins.Exceptions;
using Ixtalor.Plugins.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixtalor.Agent.Tests;

public class PluginTests
{
    [Fact]
    public async Task PluginsFolder_IsLoadedByTheHost_AndBlacklistedOrUnconfiguredPluginsAreRefused()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => services.AddPluginLoaderContext(context.Configuration, x =>
            {
                x.Path = StandInServerFixture.PluginsPath;
                // The blacklist entry matches the command udp, while the plugin's display name is
                // Udp.
                x.Blacklist = ["udp"];
            }))
            .Build();
        await host.StartAsync();
        var manager = host.Services.GetRequiredService<IPluginManager>();

        Assert.Equal(["Http Plugin", "Tcp", "Udp"], manager.Plugins.Select(x => x.PluginTask.Name).Order());
        Assert.True(manager.GetPluginByName("Udp").Blacklisted);
        // A blacklisted command gives the same PluginNotFoundException as an unknown one such as
        // ftp.
        Assert.Throws<PluginNotFoundException>(() => manager.GetPluginByCommand("udp"));
        Assert.Throws<PluginNotFoundException>(() => manager.GetPluginByCommand("ftp"));

        // httpPlugin has no configuration in this host, so RunPlugin with an empty parameter
        // dictionary is refused.
        await Assert.ThrowsAsync<PluginNotConfiguredException>(() =>
            manager.RunPlugin(manager.GetPluginByCommand("httpPlugin"), new Dictionary<string, object>(), []));
    }
}
