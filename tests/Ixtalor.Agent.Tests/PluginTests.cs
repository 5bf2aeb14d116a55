using System.Text.Json.Nodes;
using Ixtalor.Plugins.Abstractions.Exceptions;
using Ixtalor.Plugins.Exceptions;
using Ixtalor.Plugins.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class PluginTests(StandInServerFixture server)
{
    [Fact]
    public async Task PluginsFolder_IsLoadedByTheHost_AndHttpPluginRuns()
    {
        using var host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => services.AddPluginLoaderContext(context.Configuration, x =>
            {
                x.Path = StandInServerFixture.PluginsPath;
                x.Blacklist = ["udp"];
            }))
            .Build();
        await host.StartAsync();
        var manager = host.Services.GetRequiredService<IPluginManager>();

        Assert.Equal(["Http Plugin", "Tcp", "Udp"], manager.Plugins.Select(x => x.PluginTask.Name).Order());
        Assert.True(manager.GetPluginByName("Udp").Blacklisted);
        Assert.Throws<PluginNotFoundException>(() => manager.GetPluginByCommand("udp"));
        Assert.Throws<PluginNotFoundException>(() => manager.GetPluginByCommand("ftp"));

        var httpPlugin = manager.GetPluginByCommand("httpPlugin");
        var outputs = await manager.RunPlugin(httpPlugin, new Dictionary<string, object>
        {
            ["url"] = server.BaseUri + "api/pl/agents/scheduler/version",
            ["insecure"] = "true",
            ["taskId"] = 7L
        }, []);

        Assert.Equal(200, ((JsonNode)outputs["statusCode"]).GetValue<int>());
        Assert.Equal("1.1.0", ((JsonNode)outputs["responseData"])["version"]!.GetValue<string>());
        Assert.NotNull(outputs["headers"]);
        await Assert.ThrowsAsync<PluginNotConfiguredException>(() =>
            manager.RunPlugin(httpPlugin, new Dictionary<string, object>(), []));
    }
}
