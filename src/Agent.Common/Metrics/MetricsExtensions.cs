/*
 * Registers an App.Metrics root as a singleton that is tagged with the app name and the
 * environment name and reports to the console every 30 seconds. It also adds helpers that count
 * received, processed and failed tasks per item, and that time task preprocessing. The report
 * scheduler starts inside the singleton factory, so reporting begins when the root is first
 * resolved.
 */
using App.Metrics;
using App.Metrics.Counter;
using App.Metrics.Scheduling;
using App.Metrics.Timer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Agent.Common.Metrics;

public static class MetricsExtensions
{
    private static readonly TimeSpan _reportInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The counters take an item argument, so each item is counted separately under the same
    /// counter name.
    /// </summary>
    private static readonly CounterOptions _tasksReceived = new() { Name = "Tasks received", MeasurementUnit = Unit.Items };
    private static readonly CounterOptions _tasksProcessed = new() { Name = "Tasks processed", MeasurementUnit = Unit.Items };
    private static readonly CounterOptions _tasksFailed = new() { Name = "Tasks failed", MeasurementUnit = Unit.Items };
    private static readonly TimerOptions _tasksPreprocessingTime = new()
    {
        Name = "Tasks preprocessing time",
        MeasurementUnit = Unit.Requests,
        DurationUnit = TimeUnit.Milliseconds
    };

    /// <summary>
    /// Registers the agent's metrics, reported to the console.
    /// </summary>
    public static IServiceCollection AddConsoleMetrics(this IServiceCollection services, HostBuilderContext hostContext)
    {
        services.AddSingleton<IMetricsRoot>(_ =>
        {
            var metrics = AppMetrics.CreateDefaultBuilder()
                .Configuration.Configure(options =>
                {
                    options.AddAppTag(hostContext.HostingEnvironment.ApplicationName);
                    options.AddEnvTag(hostContext.HostingEnvironment.EnvironmentName);
                })
                .Report.ToConsole()
                .Build();

            // Each tick runs all reporters and waits for them; the scheduler is not kept in a
            // field.
            new AppMetricsTaskScheduler(_reportInterval,
                () => Task.WhenAll(metrics.ReportRunner.RunAllAsync())).Start();

            return metrics;
        });

        return services;
    }

    public static void IncrementTasksReceived(this IMetricsRoot metrics, string item)
        => metrics.Measure.Counter.Increment(_tasksReceived, item);

    public static void IncrementTasksProcessed(this IMetricsRoot metrics, string item)
        => metrics.Measure.Counter.Increment(_tasksProcessed, item);

    public static void IncrementTasksFailed(this IMetricsRoot metrics, string item)
        => metrics.Measure.Counter.Increment(_tasksFailed, item);

    /// <summary>
    /// The timer stops when the using block ends, also when the action throws, so failed runs are
    /// timed too.
    /// </summary>
    public static async Task MeasureTasksPreprocessingTimeAsync(this IMetricsRoot metrics, Func<Task> action)
    {
        using (metrics.Measure.Timer.Time(_tasksPreprocessingTime))
        {
            await action();
        }
    }
}
