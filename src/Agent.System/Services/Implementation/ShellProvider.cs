/*
 * Fills the IShellProvider slot for system agents and refuses every call: both methods throw
 * NotSupportedException, so no script runs and no callback fires.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixtalor.ShellProvider.Models;
using Ixtalor.ShellProvider.Services;

namespace Agent.System.Services.Implementation;

public class ShellProvider : IShellProvider
{
    public Task<ShellResult> Process(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        CancellationToken cancellationToken = default)
    {
        // Thrown synchronously rather than as a faulted task, so the exception surfaces at the
        // call itself, before any await.
        throw new NotSupportedException("Shell commands are disabled for system agents.");
    }

    public Task ProcessWithCallback(
        string shell,
        string script,
        IDictionary<string, string> envVariables,
        Action<ShellResult> callback,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Shell commands are disabled for system agents.");
    }
}
