namespace Agent.Common.HttpServices;

/// <summary>
/// The stream (logs) collector's HTTP API.
/// </summary>
public interface IStreamDataCollectorApiHttpService
{
    /// <summary>
    /// Sends logs under a stream key.
    /// </summary>
    Task Aggregate(string streamKey, string logs, long userspaceId, CancellationToken cancellationToken = default);
}
