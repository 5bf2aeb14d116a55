/*
 * Runs agent task events on a bounded set of slots, each slot being a cancellation token source
 * stored under the task event id. Execute takes a slot with a timeout and resolves a runner for
 * the script type from a fresh DI scope. It runs the task once, or once per element of a single
 * iterative array variable, then sends the artifacts, records metrics and returns a compressed
 * result event carrying the buffered output. ExecuteContinuously takes a slot with no timeout and
 * rethrows failures. CancelTask removes a slot and cancels its token, and RunnerProcess turns
 * runner exceptions into error results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Configuration;
using Agent.Common.Exceptions;
using Agent.Common.Extensions;
using Agent.Common.Helpers;
using Agent.Common.Metrics;
using Agent.Common.Models;
using Agent.Common.Models.AgentTaskArtifacts;
using Agent.Common.Runners;
using Agent.Common.Runners.Yaml;
using App.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.YamlEngine.Exceptions;

namespace Agent.Common.Services.Implementation
{
    public class TaskExecutor : ITaskExecutor
    {
        private readonly IServiceScopeFactory                             _serviceScopeFactory;
        private readonly ILogger<TaskExecutor>                            _logger;
        private readonly ILogBuffer                                       _logBuffer;
        private readonly IMetricsRoot                                     _metrics;
        /// <summary>
        /// Maps each running task event id to the source whose token its runner receives; the entry
        /// count is the number of occupied slots.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _slots = new ConcurrentDictionary<Guid, CancellationTokenSource>();
        private readonly int _slotsCount;
        private readonly TimeSpan _defaultTimeout;

        public TaskExecutor(
            IServiceScopeFactory serviceScopeFactory,
            ILogger<TaskExecutor> logger,
            ILogBuffer logBuffer,
            IOptions<Settings> settings,
            IMetricsRoot metrics
        ) {
            _serviceScopeFactory = serviceScopeFactory;
            _logBuffer = logBuffer;
            _metrics = metrics;
            _logger = logger;
            _slotsCount = settings.Value.Agent.SlotsCount;
            _defaultTimeout = TimeSpan.FromSeconds(settings.Value.Timeout);
        }

        public int SlotsCount => _slotsCount;

        /// <summary>
        /// For example, SlotsCount 4 with 3 running tasks gives 1.
        /// </summary>
        public int FreeSlotsCount => _slotsCount - _slots.Count;

        public void CancelTask(Guid taskEventId)
        {
            // An unknown id, such as a task that has already finished, is ignored without logging.
            if (!_slots.TryRemove(taskEventId, out var cancellationTokenSource))
            {
                return;
            }

            using (_logger.BeginScope(new Dictionary<string, object>
            {
                [AppConstants.Logging.TaskEventId] = taskEventId
            }))
            using (_logger.BeginScope(taskEventId))
            {
                _logger.LogInformation("Agent task cancellation was called by server.");
                // The cancelled token reaches the runner, and RunnerProcess turns the resulting
                // OperationCanceledException into an error result.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
        }

        public async Task<AgentTaskResultEvent> Execute(AgentTaskEvent taskEvent)
        {
            // The task's own configured timeout is used when present, otherwise the Settings
            // Timeout in seconds.
            var timeout = taskEvent.TaskInfo.Storage<CommonTaskConfiguration>().GetTaskTimeout(_defaultTimeout);
            // Called before the try so that a SlotsOverflowException or duplicate-id failure does
            // not run the finally, which would otherwise remove the slot of the task already
            // running under that id.
            using var cancellationTokenSource = OccupySlot(taskEvent.Id, timeout);

            try
            {
                _metrics.IncrementTasksReceived("DefaultItem");

                using var scope = _serviceScopeFactory.CreateScope();
                var provider = scope.ServiceProvider;
                using var _ = _logger.BeginScope(new Dictionary<string, object>
                {
                    [AppConstants.Logging.TaskEventId] = taskEvent.Id,
                });
                using var __ = _logger.BeginScope("TaskEventId {TaskEventId}", taskEvent.Id);
                _logger.LogDebug("Executing {ScriptType}:\n{Script}",
                    taskEvent.TaskInfo.ScriptType,
                    taskEvent.TaskInfo.Script
                );

                // Only iterative variables whose value is a JSON array count. A second such
                // variable throws here, outside RunnerProcess, so the caller gets the exception
                // and the slot is still freed by the finally.
                var iterativeVarCount = taskEvent.TaskInfo.Variables.Count(x => x.Iterative && x.Value != null && x.Value is JsonArray);
                if (iterativeVarCount > 1)
                {
                    throw new InvalidOperationException("Multiple iterative variables are not supported.");
                }

                var runner = GetRunner(provider, taskEvent.TaskInfo.ScriptType);
                var taskArtifactSender = provider.GetRequiredService<ITaskArtifactSender>();
                var sw = new Stopwatch();
                sw.Start();
                // Assigned inside the delegate handed to the metrics helper and read after it is
                // awaited.
                RunnerResult? runnerResult = null;
                await _metrics.MeasureTasksPreprocessingTimeAsync(async () =>
                {
                    // Artifact sending runs inside RunnerProcess, so a send failure or
                    // cancellation also becomes an error result instead of an exception.
                    runnerResult = await RunnerProcess(taskEvent, async () =>
                    {
                        var result = iterativeVarCount > 0
                        ? await IterativeProcess(runner, taskEvent, cancellationTokenSource.Token)
                        : await runner.Process(taskEvent, cancellationTokenSource.Token);

                        await taskArtifactSender.SendArtifacts(
                        taskEvent.TaskInfo.UserspaceId,
                        taskEvent.TaskInfo.HolderInfo,
                        result.Artifacts,
                        cancellationTokenSource.Token
                    );

                        return result;
                    });
                });

                // Only ExecutionFailed counts as failed; ExecutedWithWarnings is counted as
                // processed.
                if (runnerResult!.Event.Status == AgentTaskExecutingStatuses.ExecutionFailed)
                {
                    _metrics.IncrementTasksFailed("DefaultItem");
                }
                else
                {
                    _metrics.IncrementTasksProcessed("DefaultItem");
                }

                var resultEvent = runnerResult!.Event;
                // Output is taken from the log buffer by task id and attached before Compress.
                resultEvent.Output = _logBuffer.GetOutput(taskEvent.Id);
                resultEvent.Compress();
                sw.Stop();
                _logger.LogDebug("Elapsed time: {ElapsedMilliseconds} ms.", sw.ElapsedMilliseconds);
                return resultEvent;
            }
            finally
            {
                FreeSlot(taskEvent.Id);
            }
        }

        public async Task ExecuteContinuously(AgentTaskEvent taskEvent)
        {
            // With no timeout, this runs until the runner returns or CancelTask cancels the token.
            using var cancellationTokenSource = OccupySlot(taskEvent.Id);

            using var scope = _serviceScopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            using var _ = _logger.BeginScope(taskEvent.Id);

            try
            {
                // Runner lookup is inside the try, so an unsupported script type is logged before
                // it is rethrown.
                var runner = GetRunner(provider, taskEvent.TaskInfo.ScriptType);
                await runner.ProcessContinuously(taskEvent, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogError(ex, "Agent task was cancelled. Details: {Message}", ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while processing agent task. Details: {Message}", ex.Message);
                throw;
            }
            finally
            {
                FreeSlot(taskEvent.Id);
            }
        }

        private CancellationTokenSource OccupySlot(Guid taskEventId, TimeSpan? timeout = null)
        {
            // The lock makes the count check and the add one step, so concurrent callers cannot
            // push the entry count above _slotsCount.
            lock (_slots)
            {
                if (_slots.Count >= _slotsCount)
                {
                    throw new SlotsOverflowException();
                }

                // A timeout source cancels itself once the timeout elapses; for example, 300
                // seconds cancels the token five minutes after the slot is taken.
                var cancellationTokenSource = timeout.HasValue
                    ? new CancellationTokenSource(timeout.Value)
                    : new CancellationTokenSource();

                // A second event with the same id is rejected while the first is still registered.
                if (!_slots.TryAdd(taskEventId, cancellationTokenSource))
                {
                    throw new InvalidOperationException("Task is already being processed.");
                }

                return cancellationTokenSource;
            }
        }

        private void FreeSlot(Guid taskEventId)
            => _slots.TryRemove(taskEventId, out _);

        /// <summary>
        /// Only TaskExchange maps to a runner; any other type throws NotImplementedException, which
        /// in Execute escapes to the caller.
        /// </summary>
        private static IRunner GetRunner(IServiceProvider serviceProvider, AgentTaskScriptTypes scriptType)
            => scriptType switch
            {
                AgentTaskScriptTypes.TaskExchange => serviceProvider.GetRequiredService<YamlRunner>(),
                _ => throw new NotImplementedException()
            };

        private async Task<RunnerResult> IterativeProcess(IRunner runner, AgentTaskEvent taskEvent, CancellationToken cancellationToken)
        {
            // Execute has already checked that at most one such variable exists, so taking the
            // first is unambiguous.
            var iterativeVar = taskEvent.TaskInfo.Variables.First(x => x.Iterative && x.Value is JsonArray);
            if (iterativeVar.Value is not JsonArray array)
            {
                throw new InvalidOperationException($"Iterative variable '{iterativeVar.Name}' is not an array.");
            }

            _logger.LogInformation("Iterative execution was started on variable '{IterativeVar}'.", iterativeVar.Name);

            var results = new List<RunnerResult>();

            foreach (var item in array)
            {
                // Mutates the variable on the shared task event so the runner sees the current
                // element; after the loop it holds the last element.
                iterativeVar.Value = item;
                _logger.LogDebug("Iterative variable value: {IterativeVarValue}", iterativeVar.Value?.ToJsonString());

                // Each element is wrapped on its own, so one failing element yields an error
                // result and the loop continues with the rest.
                var result = await RunnerProcess(taskEvent, () => runner.Process(taskEvent, cancellationToken));

                results.Add(result);
            }

            // An empty array runs nothing, and All over no results is true, so the status is
            // Success with no artifacts. Results [Success, ExecutionFailed, Completed] give
            // ExecutedWithWarnings, and all failed give ExecutionFailed. An element ending in
            // ExecutedWithWarnings counts as not succeeded.
            var status = results.All(x => x.Event.Status is AgentTaskExecutingStatuses.Success or AgentTaskExecutingStatuses.Completed)
            ? AgentTaskExecutingStatuses.Success
            : results.Any(x => x.Event.Status is AgentTaskExecutingStatuses.Success or AgentTaskExecutingStatuses.Completed)
            ? AgentTaskExecutingStatuses.ExecutedWithWarnings
            : AgentTaskExecutingStatuses.ExecutionFailed;

            // The message is generic; the individual element errors are not carried into the
            // combined event.
            var message = status != AgentTaskExecutingStatuses.Success
            ? "One or more executions failed during iterative processing."
            : null;

            return new RunnerResult
            {
                Event = new AgentTaskResultEvent(taskEvent, new AgentTaskResult
                {
                    Status = status,
                    Message = message
                }),
                Artifacts = [.. results.SelectMany(x => x.Artifacts)]
            };
        }

        /// <summary>
        /// Every exception from the delegate is converted into a result; only cancellation and
        /// unexpected errors are logged, while ShellException keeps just its message.
        /// </summary>
        private async Task<RunnerResult> RunnerProcess(AgentTaskEvent taskEvent, Func<Task<RunnerResult>> action)
        {
            RunnerResult result;
            try
            {
                result = await action();
            }
            catch (OperationCanceledException ex)
            {
                // This covers both a timeout elapsing and a server cancellation through
                // CancelTask.
                result = new RunnerResult
                {
                    Event = new AgentTaskResultEvent(taskEvent, AgentTaskHelper.Error("Agent task was cancelled."))
                };
                _logger.LogError(ex, "Agent task was cancelled. Details: {Message}", ex.Message);
            }
            catch (ShellException ex)
            {
                result = new RunnerResult
                {
                    Event = new AgentTaskResultEvent(taskEvent, AgentTaskHelper.Error(ex.Message))
                };
            }
            catch (Exception ex)
            {
                result = new RunnerResult
                {
                    Event = new AgentTaskResultEvent(taskEvent, AgentTaskHelper.Error(ex.Message))
                };
                _logger.LogError(ex, "Error while processing agent task. Details: {Message}", ex.Message);
            }

            return result;
        }
    }
}
