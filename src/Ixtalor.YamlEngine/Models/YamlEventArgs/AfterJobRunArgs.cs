/*
 * Immutable event data for a finished job: its name, its result and an optional message, set
 * through an internal constructor.
 */
using Ixtalor.YamlEngine.Models;

namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

public readonly struct AfterJobRunArgs
{
    public string JobName { get; }

    public RunResultTypes Result { get; }

    public string? Message { get; }

    internal AfterJobRunArgs(string jobName, RunResultTypes result, string? message = null)
    {
        JobName = jobName;
        Result = result;
        Message = message;
    }
}
