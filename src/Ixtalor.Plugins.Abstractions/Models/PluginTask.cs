namespace Ixtalor.Plugins.Abstractions.Models;

/// <summary>
/// Describes a plugin task.
/// </summary>
public class PluginTask
{
    public string Name { get; }

    public string Command { get; }

    public Type ProcessorStrategyType { get; }

    /// <param name="name">The plugin's name.</param>
    /// <param name="command">The command a step calls the plugin by.</param>
    /// <param name="strategyType">The type of the strategy that runs the task.</param>
    public PluginTask(string name, string command, Type strategyType)
    {
        Name = name;
        Command = command;
        ProcessorStrategyType = strategyType;
    }
}
