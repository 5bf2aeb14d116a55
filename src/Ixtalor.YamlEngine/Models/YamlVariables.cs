/*
 * Bundles three variable sets, all supplied through the constructor: environment strings, input
 * values, and read-only system values.
 */
namespace Ixtalor.YamlEngine.Models;

/// <summary>
/// Переменные.
/// </summary>
public class YamlVariables
{
    /// <summary>
    /// Переменные окружения.
    /// </summary>
    public IDictionary<string, string?> Env { get; set; } = new Dictionary<string, string?>();

    /// <summary>
    /// Хранимые переменные.
    /// </summary>
    public IDictionary<string, object?> Inputs { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Callers can only read this. The constructor replaces the empty initializer with the caller's
    /// own dictionary, held by reference.
    /// </summary>
    public IReadOnlyDictionary<string, object?> System { get; } = new Dictionary<string, object?>();

    public YamlVariables(IDictionary<string, string?> env,
        IDictionary<string, object?> inputs,
        IReadOnlyDictionary<string, object?> system)
    {
        Env = env;
        Inputs = inputs;
        System = system;
    }
}
