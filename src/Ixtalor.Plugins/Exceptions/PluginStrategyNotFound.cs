/*
 * Exception raised when a plugin's container can't give an instance of the expected strategy
 * interface.
 */
namespace Ixtalor.Plugins.Exceptions;

public class PluginStrategyNotFound : Exception
{
    private const string ProcessorMessage = "{0} implementation for plugin task {1} is not found.";

    public PluginStrategyNotFound(Type strategyType, string pluginName)
        : base(string.Format(ProcessorMessage, strategyType.Name, pluginName)) { }
}
