namespace Ixtalor.ShellProvider.Models;

/// <summary>
/// What a script wrote.
/// </summary>
public class ShellResult
{
    /// <summary>
    /// Standard output.
    /// </summary>
    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// Standard error.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}
