/*
 * Runs a script as a shell process, passing "/c" to cmd and "-c" to any other shell. The given
 * variables are added to the inherited environment, and stdout and stderr are redirected. Process
 * returns both streams whole, while ProcessWithCallback reports each line as it arrives. In both,
 * cancellation kills the whole process tree; the method still waits for exit and then throws
 * OperationCanceledException.
 */
using System.Diagnostics;
using Ixtalor.ShellProvider.Models;

namespace Ixtalor.ShellProvider.Services.Implementation;

/// <summary>
/// Runs scripts as processes of the given shell.
/// </summary>
public class DefaultShellProvider : IShellProvider
{
    public async Task<ShellResult> Process(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        CancellationToken cancellationToken = default)
    {
        using var process = Start(shell, script, envVariables);
        // Declared after the process, so the registration is disposed first. A cancel arriving
        // after the method ends therefore cannot reach a disposed process.
        using var _ = cancellationToken.Register(() => Kill(process));

        // Both streams are read at the same time so a full pipe cannot stall the child. They are
        // read without the token; after a kill, the reads end when the pipes close.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.WaitForExitAsync(CancellationToken.None);
        // Reached only after the process has exited, so a cancel that killed it surfaces as
        // OperationCanceledException and not as partial output.
        cancellationToken.ThrowIfCancellationRequested();

        return new ShellResult
        {
            Output = (await output).TrimEnd('\r', '\n'),
            Error = (await error).TrimEnd('\r', '\n')
        };
    }

    public async Task ProcessWithCallback(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        Action<ShellResult> callback,
        CancellationToken cancellationToken = default)
    {
        using var process = Start(shell, script, envVariables);
        using var _ = cancellationToken.Register(() => Kill(process));

        // The two readers run concurrently, so the callback may be invoked from both at once and
        // must tolerate that.
        await Task.WhenAll(
            ReadLines(process.StandardOutput, line => callback(new ShellResult { Output = line })),
            ReadLines(process.StandardError, line => callback(new ShellResult { Error = line })));

        await process.WaitForExitAsync(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static async Task ReadLines(StreamReader reader, Action<string> onLine)
    {
        while (await reader.ReadLineAsync(CancellationToken.None) is { } line)
        {
            onLine(line);
        }
    }

    private static Process Start(string shell, string script, IDictionary<string, string> envVariables)
    {
        var startInfo = new ProcessStartInfo(shell)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The name is compared without its extension, so both "cmd" and "cmd.exe" get "/c".
        startInfo.ArgumentList.Add(Path.GetFileNameWithoutExtension(shell).Equals("cmd", StringComparison.OrdinalIgnoreCase) ? "/c" : "-c");
        startInfo.ArgumentList.Add(script);

        foreach (var (name, value) in envVariables)
        {
            startInfo.Environment[name] = value;
        }

        return System.Diagnostics.Process.Start(startInfo)!;
    }

    private static void Kill(Process process)
    {
        try
        {
            // Child processes are killed too, so commands the script spawned do not outlive the
            // cancel.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // the process has already exited
        }
    }
}
