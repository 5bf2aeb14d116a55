using Microsoft.Extensions.Hosting;

namespace Agent.Common.DependencyInjection;

/// <summary>
/// Настройки хоста
/// </summary>
public class AgentHostBuilder
{
    /// <summary>
    /// Builder
    /// </summary>
    public required IHostBuilder HostBuilder { get; set; }
    /// <summary>
    /// Passed unchanged to PluginOptions.Blacklist. An empty list blacklists nothing.
    /// </summary>
    public IEnumerable<string> PluginBlacklist { get; set; } = [];
}
