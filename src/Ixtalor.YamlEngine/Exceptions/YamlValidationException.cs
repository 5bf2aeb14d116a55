namespace Ixtalor.YamlEngine.Exceptions;

/// <summary>
/// Exception if yaml validation does not succeed 
/// </summary>
[Serializable]
public class YamlValidationException : Exception
{
    /// <summary>
    /// Carries only a message; no constructor takes an inner exception.
    /// </summary>
    public YamlValidationException(string message) : base(message)
    {
    }
}
