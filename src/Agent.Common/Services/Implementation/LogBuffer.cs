/*
 * Buffers agent log lines until they are sent, and builds per-task text output alongside them.
 * Every line goes under AppOptions.AgentId. Lines that have a task event id are also formatted and
 * appended to that task's text. FetchLogs and GetOutput each remove what they return, so every
 * buffered line and every task's output is handed out once.
 */
using System.Collections.Concurrent;
using Agent.Common.Configuration;
using Agent.Common.Extensions;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;

namespace Agent.Common.Services.Implementation
{
    /// <summary>
    /// Logs buffer.
    /// </summary>
    public class LogBuffer : ILogBuffer
    {
        /// <summary>
        /// Collection of logs.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ICollection<AgentLogLine>> _logs = new ConcurrentDictionary<Guid, ICollection<AgentLogLine>>();

        /// <summary>
        /// Aggregated logs associated with task and plugin output.
        /// TaskId, TaskLogs.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _aggregatedTaskLogs = new ConcurrentDictionary<Guid, string>();

        /// <inheritdoc/>
        public void AddLog(Guid? taskEventId, string log, AgentLogLineTypes type, DateTimeOffset timestamp)
        {
            AddLogs(new List<AgentLogLine>
            {
                new AgentLogLine
                {
                    // A null id becomes Guid.Empty, which keeps the line out of task aggregation
                    // below.
                    TaskEventId = taskEventId ?? Guid.Empty,
                    Type = type,
                    Value = log,
                    Timestamp = timestamp
                }
            });
        }

        /// <inheritdoc/>
        public void AddLogs(ICollection<AgentLogLine> logs)
        {
            // The first call stores the caller's collection as is; later calls replace it with a
            // new concatenated list.
            _logs.AddOrUpdate(AppOptions.AgentId,
                logs,
                (id, values) => values.Concat(logs).ToList()
            );

            foreach (var output in logs.Where(x => x.TaskEventId != default).GroupBy(x => x.TaskEventId))
            {
                // Each group becomes one block with one line per entry, in the form "[type]
                // value", joined by newlines. A second call for the same task appends its block
                // after the existing text.
                var aggregatedLog = string.Join(Environment.NewLine, output.Select(x => $"[{x.Type.Convert()}] {x.Value}"));

                _aggregatedTaskLogs.AddOrUpdate(
                    output.Key, 
                    aggregatedLog, 
                    (id, existingLog) => string.Join(Environment.NewLine, existingLog, aggregatedLog)
                );
            }
        }

        /// <summary>
        /// The semaphore is static, so FetchLogs calls from all instances run one at a time.
        /// AddLogs does not wait on it.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <inheritdoc/>
        public async Task<IEnumerable<AgentLog>> FetchLogs()
        {
            await _semaphore.WaitAsync();
            try
            {
                var agentLogs = _logs.Keys.Select(x => new AgentLog
                {
                    AgentId = x,
                    OutputLines = _logs.TryRemove(x, out var lines) ? lines : new List<AgentLogLine>()
                }).ToList();

                return agentLogs;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <inheritdoc/>
        public string GetOutput(Guid taskEventId)
        {
            // Output is removed as it is read, so a second call for the same task returns an empty
            // string.
            if (!_aggregatedTaskLogs.TryRemove(taskEventId, out var output))
                return string.Empty;

            return output;
        }
    }
}
