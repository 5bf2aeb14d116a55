using Ixtalor.YamlEngine.Models.YamlEventArgs;
using Ixtalor.YamlEngine.Services.Abstract;

namespace Ixtalor.YamlEngine.Services;

/// <summary>
/// An engine made for one run, with its events.
/// </summary>
public interface IYamlEngineContext : IYamlEngine
{
    event EventHandler<BeforeJobRunArgs> OnBeforeJobRun;

    /// <summary>
    /// Raised with Success, or with Fail and the exception message.
    /// </summary>
    event EventHandler<AfterJobRunArgs> OnAfterJobRun;

    /// <summary>
    /// Jobs run concurrently, so step events of different jobs may interleave.
    /// </summary>
    event EventHandler<BeforeStepRunArgs> OnBeforeStepRun;

    event EventHandler<AfterStepRunArgs> OnAfterStepRun;

    /// <summary>
    /// Sets the handler called before a plugin runs.
    /// </summary>
    void OnBeforePluginRun(Func<BeforePluginRunArgs, Task> handler);
}
