/*
 * Immutable event data carrying the name of a job about to run.
 */
using Ixtalor.YamlEngine.Models;

namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

public readonly struct BeforeJobRunArgs
{
    public string JobName { get; }

    internal BeforeJobRunArgs(string jobName)
    {
        JobName = jobName;
    }
}
