/*
 * Posts log text to the stream collector as UTF-8 text/plain, at the stream-data path followed by
 * the escaped stream key, with the userspace header and key added by the base class.
 */
using System.Text;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;

namespace Agent.Common.HttpServices.Implementation;

/// <inheritdoc cref="IStreamDataCollectorApiHttpService"/>
public class StreamDataCollectorApiHttpService : CollectorApiHttpService, IStreamDataCollectorApiHttpService
{
    private const string StreamDataController = "api/cl/stream-data";

    public StreamDataCollectorApiHttpService(IHttpClientFactory httpClientFactory, IKeyAccessor keyAccessor,
        IOptions<Settings> settings) : base(httpClientFactory, keyAccessor, settings)
    {
    }

    /// <inheritdoc />
    public Task Aggregate(string streamKey, string logs, long userspaceId, CancellationToken cancellationToken = default)
        => Post($"{StreamDataController}/{Uri.EscapeDataString(streamKey)}",
            new StringContent(logs, Encoding.UTF8, "text/plain"), userspaceId, cancellationToken);
}
