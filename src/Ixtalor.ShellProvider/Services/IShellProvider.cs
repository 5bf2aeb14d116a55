using Ixtalor.ShellProvider.Models;

namespace Ixtalor.ShellProvider.Services;

/// <summary>
/// Runs scripts in a shell.
/// </summary>
public interface IShellProvider
{
    /// <summary>
    /// Runs a script and returns what it wrote.
    /// </summary>
    /// <param name="shell">The shell, such as bash or cmd.</param>
    /// <param name="script">The script.</param>
    /// <param name="envVariables">Environment variables of the process.</param>
    /// <param name="cancellationToken">Cancellation token; the process is killed on it.</param>
    Task<ShellResult> Process(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a script and calls back for each line it writes, until it ends or is cancelled.
    /// </summary>
    Task ProcessWithCallback(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        Action<ShellResult> callback,
        CancellationToken cancellationToken = default);
}
