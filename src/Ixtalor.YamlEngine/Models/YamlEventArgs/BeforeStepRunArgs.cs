/*
 * Immutable event data naming a job and the step within it that is about to run.
 */
namespace Ixtalor.YamlEngine.Models.YamlEventArgs;

public readonly struct BeforeStepRunArgs
{
    public string JobName { get; }
    
    public string StepName { get; }
    
    internal BeforeStepRunArgs(string jobName, string stepName)
    {
        JobName = jobName;
        StepName = stepName;
    }
}
