namespace Ixtalor.YamlEngine.Models;

/// <summary>
/// How a job or step ended.
/// </summary>
public enum RunResultTypes
{
    Success,
    /// <summary>
    /// Failed runs carry the exception message in the after-run event; Success passes null.
    /// </summary>
    Fail
}
