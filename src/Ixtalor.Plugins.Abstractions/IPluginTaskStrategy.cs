namespace Ixtalor.Plugins.Abstractions;

/// <summary>
/// Runs a plugin task once and returns its outputs.
/// </summary>
public interface IPluginTaskStrategy
{
    /// <summary>
    /// Runs the plugin task.
    /// </summary>
    /// <param name="variables">The step's variables, the system variables among them.</param>
    /// <param name="securedVariables">The names of the secured variables.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The step's outputs.</returns>
    Task<IDictionary<string, object>> Run(IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken);
}
