// Stand-in for the Fennel.CSharp package, which no registry serves: a small parser of the Prometheus
// text exposition format with only what TaskArtifactSender calls.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Fennel.CSharp;

/// <summary>
/// A parsed line of the Prometheus text format.
/// </summary>
public class Line
{
    public virtual bool IsMetric => false;
}

/// <summary>
/// A sample line: <c>name{label="value",...} value [timestamp]</c>.
/// </summary>
public class Metric : Line
{
    public override bool IsMetric => true;

    public string MetricName { get; init; } = string.Empty;

    public IDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();

    public double? MetricValue { get; init; }

    public DateTimeOffset? Timestamp { get; init; }
}

public static partial class Prometheus
{
    [GeneratedRegex(@"^(?<name>[a-zA-Z_:][a-zA-Z0-9_:]*)\s*(\{(?<labels>.*)\})?\s+(?<value>\S+)(\s+(?<timestamp>-?\d+))?\s*$")]
    private static partial Regex SampleRegex();

    [GeneratedRegex(@"(?<name>[a-zA-Z_][a-zA-Z0-9_]*)\s*=\s*""(?<value>(\\.|[^""\\])*)""")]
    private static partial Regex LabelRegex();

    /// <summary>
    /// Parses text of one or more lines; comments, blank and malformed lines are not metrics.
    /// </summary>
    public static IEnumerable<Line> ParseText(string text)
        => text.Split('\n').Select(x => ParseLine(x.Trim()));

    private static Line ParseLine(string line)
    {
        var match = SampleRegex().Match(line);
        if (line.StartsWith('#') || !match.Success || !TryParseValue(match.Groups["value"].Value, out var value))
        {
            return new Line();
        }

        var timestamp = match.Groups["timestamp"].Success
            ? DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(match.Groups["timestamp"].Value, CultureInfo.InvariantCulture))
            : (DateTimeOffset?)null;

        return new Metric
        {
            MetricName = match.Groups["name"].Value,
            Labels = LabelRegex().Matches(match.Groups["labels"].Value)
                .ToDictionary(x => x.Groups["name"].Value, x => Regex.Unescape(x.Groups["value"].Value)),
            MetricValue = value,
            Timestamp = timestamp
        };
    }

    private static bool TryParseValue(string text, out double value)
    {
        switch (text)
        {
            case "+Inf": value = double.PositiveInfinity; return true;
            case "-Inf": value = double.NegativeInfinity; return true;
            case "NaN": value = double.NaN; return true;
            default: return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
