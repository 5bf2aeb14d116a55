namespace Ixtalor.Plugins.Abstractions.Exceptions;

/// <summary>
/// The exception that is thrown when a plugin's variables lack what it needs.
/// </summary>
public class PluginNotConfiguredException : Exception
{
    private const string DefaultMessage = "Plugin is not configured.";

    public PluginNotConfiguredException(string? message)
        : base(message ?? DefaultMessage) { }
}
