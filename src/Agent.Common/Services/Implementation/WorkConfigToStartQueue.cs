using System.Threading.Channels;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTasksInfo;

namespace Agent.Common.Services.Implementation;

/// <inheritdoc />
public class WorkConfigToStartQueue : IWorkConfigToStartQueue
{
    /// <summary>
    /// Unbounded, so TryWrite never waits or drops while the writer is open. Each batch is read
    /// back whole, in the order written.
    /// </summary>
    private readonly Channel<IReadOnlyCollection<AgentTaskInfo>> _channel =
        Channel.CreateUnbounded<IReadOnlyCollection<AgentTaskInfo>>();

    /// <inheritdoc />
    public void Enqueue(IReadOnlyCollection<AgentTaskInfo> workConfigs) => _channel.Writer.TryWrite(workConfigs);

    /// <inheritdoc />
    public ValueTask<IReadOnlyCollection<AgentTaskInfo>> Dequeue(CancellationToken cancellationToken)
        => _channel.Reader.ReadAsync(cancellationToken);
}
