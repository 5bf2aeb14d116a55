using Agent.Common.Configuration;
using Ixtalor.Core.Models.Agents.Scheduler.Logs;
using Microsoft.Extensions.Logging;

namespace Agent.Common.Services.Implementation.Logger;

/// <summary>
/// Puts log lines into the <see cref="ILogBuffer"/>: a line logged in a task's TaskEventId scope
/// goes into that task's output, the others are the agent's own.
/// </summary>
public class TaskLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly ILogBuffer _logBuffer;
    private IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();

    public TaskLoggerProvider(ILogBuffer logBuffer)
    {
        _logBuffer = logBuffer;
    }

    public ILogger CreateLogger(string categoryName) => new TaskLogger(this);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopeProvider = scopeProvider;

    public void Dispose()
    {
    }

    private static AgentLogLineTypes ToLogLineType(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Trace or LogLevel.Debug => AgentLogLineTypes.Debug,
        LogLevel.Warning => AgentLogLineTypes.Warning,
        LogLevel.Error => AgentLogLineTypes.Error,
        LogLevel.Critical => AgentLogLineTypes.Fatal,
        _ => AgentLogLineTypes.Info
    };

    private class TaskLogger : ILogger
    {
        private readonly TaskLoggerProvider _provider;

        public TaskLogger(TaskLoggerProvider provider)
        {
            _provider = provider;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _provider._scopeProvider.Push(state);

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            Guid? taskEventId = null;
            _provider._scopeProvider.ForEachScope((scope, _) =>
            {
                if (scope is IEnumerable<KeyValuePair<string, object>> values
                    && values.FirstOrDefault(x => x.Key == AppConstants.Logging.TaskEventId).Value is Guid id)
                {
                    taskEventId = id;
                }
            }, state);

            var message = formatter(state, exception);
            if (exception != null)
            {
                message += $" {exception.Message}";
            }

            _provider._logBuffer.AddLog(taskEventId, message, ToLogLineType(logLevel), DateTimeOffset.Now);
        }
    }
}
