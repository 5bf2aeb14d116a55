/*
 * Fluent helpers that fill a Prometheus-style time series in place and return the same instance
 * for chaining.
 */
using PrometheusGrpc;

namespace Agent.Common.Extensions;

public static class TimeSeriesExtension
{
    public static TimeSeries SetName(this TimeSeries timeSeries, string metricName)
    {
        // The metric name is kept in the reserved "__name__" label. An existing label is
        // overwritten; otherwise a new one is appended.
        var nameLabel = timeSeries.Labels.FirstOrDefault(x => x.Name == "__name__");
        if (nameLabel != null)
            nameLabel.Value = metricName;
        else
            timeSeries.Labels.Add(new Label() { Name = "__name__", Value = metricName });

        return timeSeries;
    }
    
    public static TimeSeries SetValue(this TimeSeries timeSeries, DateTimeOffset? timestamp, double? value)
    {
        // A null timestamp adds no sample, while a null value with a timestamp is stored as 0.
        if (timestamp is null)
            return timeSeries;

        // Timestamps are Unix epoch milliseconds, so one second after the epoch becomes 1000.
        timeSeries.Samples.Add(new Sample { Timestamp = timestamp.Value.ToUnixTimeMilliseconds(), Value = value ?? 0 });

        return timeSeries;
    }
    
    public static TimeSeries AddLabels(this TimeSeries timeSeries, IDictionary<string, string> labels)
    {
        if (!labels.Any())
            return timeSeries;

        // Labels are appended without checking existing names, so a key already present, including
        // "__name__", is added again.
        foreach (var label in labels)
            timeSeries.Labels.Add(new Label() { Name = label.Key, Value = label.Value });

        return timeSeries;
    }
    
    public static TimeSeries AddLabel(this TimeSeries timeSeries, string labelName, string labelValue)
    {
        timeSeries.Labels.Add(new Label() { Name = labelName, Value = labelValue });
        return timeSeries;
    }
}
