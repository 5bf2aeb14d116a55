using Ixtalor.YamlEngine.Models;

namespace Ixtalor.YamlEngine.Services.Abstract;

/// <summary>
/// Runs YAML scripts.
/// </summary>
public interface IYamlEngine
{
    /// <summary>
    /// Runs the script's jobs once.
    /// </summary>
    Task<YamlResult> Process(string script,
        IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the script's continuous jobs until cancelled, restarting them when they fail.
    /// </summary>
    Task ProcessContinuously(string script,
        IDictionary<string, object> variables,
        IReadOnlyDictionary<string, object> systemParams,
        CancellationToken cancellationToken = default);
}
