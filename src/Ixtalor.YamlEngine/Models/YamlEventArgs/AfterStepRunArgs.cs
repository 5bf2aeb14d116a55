/*
 * Immutable event data for a finished step: the job and step names, the result and an optional
 * message, set through an internal constructor.
 */
using Ixtalor.YamlEngine.Models;

namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

public readonly struct AfterStepRunArgs
{
    public string JobName { get; }

    public string StepName { get; }

    public RunResultTypes Result { get; }

    public string? Message { get; }

    internal AfterStepRunArgs(string jobName, string stepName, RunResultTypes result, string? message = null)
    {
        StepName = stepName;
        JobName = jobName;
        Result = result;
        Message = message;
    }
}
