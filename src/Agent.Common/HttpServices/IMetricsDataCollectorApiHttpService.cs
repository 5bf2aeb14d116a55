using PrometheusGrpc;

namespace Agent.Common.HttpServices;

/// <summary>
/// The metrics collector's HTTP API.
/// </summary>
public interface IMetricsDataCollectorApiHttpService
{
    /// <summary>
    /// Sends Prometheus series under a stream key.
    /// </summary>
    Task Aggregate(string streamKey, IEnumerable<TimeSeries> timeSeries, long userspaceId,
        CancellationToken cancellationToken = default);
}
