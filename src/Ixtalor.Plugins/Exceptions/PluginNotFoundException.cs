/*
 * Exception raised when a plugin name or command has no usable entry.
 */
namespace Ixtalor.Plugins.Exceptions;

public class PluginNotFoundException : Exception
{
    private const string DefaultMessage = "Plugin {0} is not found.";

    public PluginNotFoundException(string pluginIdentifier)
        : base(string.Format(DefaultMessage, pluginIdentifier)) { }
}
