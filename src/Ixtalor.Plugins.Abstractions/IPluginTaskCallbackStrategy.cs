namespace Ixtalor.Plugins.Abstractions;

/// <summary>
/// Runs a long-running plugin task that signals the agent through a callback.
/// </summary>
public interface IPluginTaskCallbackStrategy
{
    /// <summary>
    /// Runs the plugin task until it is cancelled.
    /// </summary>
    /// <param name="variables">The step's variables, the system variables among them.</param>
    /// <param name="securedVariables">The names of the secured variables.</param>
    /// <param name="callback">Callback to send outputs to the agent.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task Run(IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback,
        CancellationToken cancellationToken);
}
