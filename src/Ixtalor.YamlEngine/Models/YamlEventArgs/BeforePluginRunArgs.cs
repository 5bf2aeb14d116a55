/*
 * Immutable event data carrying the plugin command about to be run.
 */
namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

public readonly struct BeforePluginRunArgs
{
    public string PluginCommand { get; }
    
    internal BeforePluginRunArgs(string pluginCommand)
    {
        PluginCommand = pluginCommand;
    }
}
