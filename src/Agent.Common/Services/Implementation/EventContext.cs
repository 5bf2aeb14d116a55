/*
 * Holds the single handler run before an agent plugin starts.
 */
using Agent.Common.Events;

namespace Agent.Common.Services.Implementation;

public class EventContext : IEventContext
{
    private Func<BeforeAgentPluginRunArgs, Task>? _onBeforePluginRun;

    public Func<BeforeAgentPluginRunArgs, Task> OnBeforePluginRun
    {
        get => _onBeforePluginRun;
        set
        {
            // The handler can be set only once; any later assignment throws, even one with the
            // same delegate.
            if (_onBeforePluginRun != null)
                throw new InvalidOperationException("Handler is already defined.");
            
            _onBeforePluginRun = value;
        }
    }
}
