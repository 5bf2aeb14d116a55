namespace Ixtalor.YamlEngine.Exceptions;

/// <summary>
/// The exception that is thrown when plugin command.
/// </summary>
[Serializable]
public class ShellException : Exception
{
    /// <summary>
    /// Carries only a message; no constructor takes an inner exception.
    /// </summary>
    public ShellException(string message) : base(message)
    {
    }
}
