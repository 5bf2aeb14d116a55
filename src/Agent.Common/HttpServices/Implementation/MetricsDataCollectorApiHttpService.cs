/*
 * Sends Prometheus time series to the metrics collector: the series are wrapped in a WriteRequest,
 * encoded as protobuf and posted to the metrics path followed by the stream key.
 */
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Google.Protobuf;
using Microsoft.Extensions.Options;
using PrometheusGrpc;

namespace Agent.Common.HttpServices.Implementation;

/// <inheritdoc cref="IMetricsDataCollectorApiHttpService"/>
public class MetricsDataCollectorApiHttpService : CollectorApiHttpService, IMetricsDataCollectorApiHttpService
{
    private const string MetricsController = "api/cl/metrics";

    public MetricsDataCollectorApiHttpService(IHttpClientFactory httpClientFactory, IKeyAccessor keyAccessor,
        IOptions<Settings> settings) : base(httpClientFactory, keyAccessor, settings)
    {
    }

    /// <inheritdoc />
    public Task Aggregate(string streamKey, IEnumerable<TimeSeries> timeSeries, long userspaceId,
        CancellationToken cancellationToken = default)
    {
        // The collection initializer adds every series to the request's repeated Timeseries field.
        var request = new WriteRequest { Timeseries = { timeSeries } };
        var content = new ByteArrayContent(request.ToByteArray());
        content.Headers.ContentType = new("application/x-protobuf");

        // The stream key is escaped so that it stays a single path segment; "a/b" becomes "a%2Fb".
        return Post($"{MetricsController}/{Uri.EscapeDataString(streamKey)}", content, userspaceId, cancellationToken);
    }
}
