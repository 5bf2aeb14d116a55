/*
 * Record of one loaded plugin: its task, version, private container and status flags.
 */
using Ixtalor.Plugins.Abstractions.Models;

namespace Ixtalor.Plugins.Models;

public class PluginInfo
{
    public PluginTask PluginTask { get; set; }
    public Version Version { get; set; }
    public IServiceProvider ServiceProvider { get; set; }
    public bool System { get; set; }
    public bool Blacklisted { get; set; }

    public PluginInfo(PluginTask pluginTask, Version? version, IServiceProvider serviceProvider)
    {
        PluginTask = pluginTask;
        // Assemblies with no version are reported as 1.0.0.
        Version = version ?? new Version(1, 0, 0);
        ServiceProvider = serviceProvider;
    }
}
