namespace Ixtalor.Plugins.Abstractions.Models;

/// <summary>
/// Describes a plugin task.
/// </summary>
/// <param name="name">The plugin's name.</param>
/// <param name="command">The command a step calls the plugin by.</param>
/// <param name="strategyType">The type of the strategy that runs the task.</param>
public class PluginTask(string name, string command, Type strategyType)
{
    public string Name { get; } = name;

    public string Command { get; } = command;

    public Type ProcessorStrategyType { get; } = strategyType;
}
