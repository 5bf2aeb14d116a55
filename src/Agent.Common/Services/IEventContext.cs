using Agent.Common.Events;

namespace Agent.Common.Services;

/// <summary>
/// Handlers of the agent's events.
/// </summary>
public interface IEventContext
{
    /// <summary>
    /// Called before a plugin runs; can be set once.
    /// </summary>
    Func<BeforeAgentPluginRunArgs, Task> OnBeforePluginRun { get; set; }
}
