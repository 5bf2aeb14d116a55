/*
 * Delivers the artifacts an agent task produces. Each artifact that has data goes either to an
 * HTTP endpoint described by its own request settings or, when it has no API target, to a system
 * collector chosen by its type. Log artifacts reach the stream data collector as text. Metric
 * artifacts are parsed from Prometheus text into time series for the metrics collector. Both
 * system paths need a stream key read from the holder's parameters, and all started sends are
 * awaited together.
 */
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Web;
using Agent.Common.Configuration;
using Agent.Common.Extensions;
using Agent.Common.HttpServices;
using Agent.Common.Models.AgentTaskArtifacts;
using Fennel.CSharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskHolders;
using Newtonsoft.Json.Linq;
using ApiRequestSettings = Agent.Common.Models.AgentTaskArtifacts.ApiRequestSettings;

namespace Agent.Common.Services.Implementation;

public class TaskArtifactSender : ITaskArtifactSender
{
    private readonly ILogger<TaskArtifactSender> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMetricsDataCollectorApiHttpService _metricsDataCollectorApiHttpService;
    private readonly IStreamDataCollectorApiHttpService _streamDataCollectorApiHttpService;
    /// <summary>
    /// Applied to every API send as the client timeout, separate from the caller's cancellation
    /// token.
    /// </summary>
    private static readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(30);

    public TaskArtifactSender(
        ILogger<TaskArtifactSender> logger,
        IHttpClientFactory httpClientFactory,
        IMetricsDataCollectorApiHttpService metricsDataCollectorApiHttpService,
        IStreamDataCollectorApiHttpService streamDataCollectorApiHttpService)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _metricsDataCollectorApiHttpService = metricsDataCollectorApiHttpService;
        _streamDataCollectorApiHttpService = streamDataCollectorApiHttpService;
    }

    public async Task SendArtifacts(
        long userspaceId,
        AgentTaskHolderInfo holderInfo,
        IEnumerable<AgentTaskArtifact> artifacts,
        CancellationToken cancellationToken = default)
    {
        // Empty input returns at once without starting any send.
        if (!artifacts.Any()) return;

        var tasks = new List<Task>();
        foreach (var artifact in artifacts)
        {
            // Artifacts without data are skipped silently rather than treated as errors.
            if (artifact.Data == null)
            {
                continue;
            }

            // An API target takes precedence, so such an artifact never reaches the type-based
            // path and its data is sent as its ToString() text.
            if (artifact.SendTo.Api != null)
            {
                tasks.Add(SendToApi(artifact.SendTo.Api, artifact.Data.ToString()!,
                    cancellationToken));
                continue;
            }

            // SendToSystem validates and throws before returning a task, so a bad type or missing
            // stream key ends the loop right away and the tasks already added are never awaited
            // here.
            tasks.Add(SendToSystem(userspaceId, holderInfo, artifact, cancellationToken));
        }

        // Awaiting WhenAll rethrows the first failure, though every send runs to completion first.
        await Task.WhenAll(tasks);
    }

    private Task SendToSystem(long userspaceId, AgentTaskHolderInfo holderInfo, AgentTaskArtifact artifact,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Sending artifact to system...");

        if (string.IsNullOrWhiteSpace(artifact.Type))
            throw new InvalidOperationException("Artifact type is not defined.");

        // Only the logs and metrics type constants are handled, and any other type throws
        // NotSupportedException.
        var task = artifact.Type switch
        {
            AppConstants.Artifacts.Types.Logs => SendLogs(userspaceId, holderInfo, artifact, cancellationToken),
            AppConstants.Artifacts.Types.Metrics => SendMetrics(userspaceId, holderInfo, artifact, cancellationToken),
            _ => throw new NotSupportedException()
        };

        return task;
    }

    private async Task SendToApi(ApiRequestSettings settings, string data, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Sending artifact to API...");

        if (string.IsNullOrEmpty(data))
            throw new InvalidOperationException("Data is not defined.");

        // The query already in settings.Uri is kept, and configured parameters are appended with
        // Add, so "?a=1" plus a=2 yields a=1&a=2 instead of replacing the value.
        var uriBuilder = new UriBuilder(settings.Uri);
        var query = HttpUtility.ParseQueryString(uriBuilder.Query);
        foreach (var (key, value) in settings.QueryParams)
        {
            query.Add(key, value);
        }
        uriBuilder.Query = query.ToString();

        using var request = new HttpRequestMessage
        {
            Method = new HttpMethod(settings.Method),
            RequestUri = uriBuilder.Uri,
            Content = new StringContent(data, System.Text.Encoding.UTF8, settings.MediaType)
        };
        // request.Headers rejects content headers such as Content-Type, and
        // TryAddWithoutValidation then just returns false, so the body's media type comes only
        // from settings.MediaType.
        foreach (var (key, value) in settings.Headers)
        {
            request.Headers.TryAddWithoutValidation(key, value);
        }

        using var client = _httpClientFactory.CreateClient();
        client.Timeout = _defaultTimeout;
        using var response = await client
            .SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException, which fails this artifact's task.
        response.EnsureSuccessStatusCode();
    }

    private Task? SendLogs(
        long userspaceId,
        AgentTaskHolderInfo holderInfo,
        AgentTaskArtifact artifact,
        CancellationToken cancellationToken)
    {
        var streamKey = GetStreamKey(holderInfo);
        if (string.IsNullOrEmpty(streamKey))
            throw new InvalidOperationException("Stream key is not defined.");

        // The logs are sent as one string, and an empty result is rejected.
        var logs = artifact.Data?.ToString();
        if (string.IsNullOrEmpty(logs))
            throw new InvalidOperationException("Logs content is not defined.");

        return _streamDataCollectorApiHttpService.Aggregate(
            streamKey,
            logs,
            userspaceId,
            cancellationToken);
    }

    private Task? SendMetrics(
        long userspaceId,
        AgentTaskHolderInfo holderInfo,
        AgentTaskArtifact artifact,
        CancellationToken cancellationToken)
    {
        var streamKey = GetStreamKey(holderInfo);
        if (string.IsNullOrEmpty(streamKey))
            throw new InvalidOperationException("Stream key is not defined.");

        if (artifact.Data == null)
            throw new InvalidOperationException("Metrics content is not defined.");

        // Metrics must be a string sequence or a JSON array, and each array element is turned into
        // its text form.
        IEnumerable<string> lines = artifact.Data switch
        {
            IEnumerable<string> data => data,
            JArray arrayData => arrayData.Select(x => x.ToString()),
            _ => throw new InvalidOperationException("Metrics content is in the wrong format.")
        };
        // One line may parse into several entries, and only metric entries are kept. Each becomes
        // one time series with its name, labels, timestamp and value.
        var timeSeries = lines
            .SelectMany(Prometheus.ParseText)
            .Where(x => x.IsMetric)
            .Select(x => x as Metric)
            .Select(x =>
                new PrometheusGrpc.TimeSeries()
                    .SetName(x.MetricName)
                    .AddLabels(x.Labels)
                    .SetValue(x.Timestamp, x.MetricValue))
            .ToList();

        return _metricsDataCollectorApiHttpService.Aggregate(
            streamKey,
            timeSeries,
            userspaceId,
            cancellationToken);
    }

    /// <summary>
    /// The null-conditional steps turn a null holder, stream entry or key into a null result, which
    /// both callers reject.
    /// </summary>
    private static string? GetStreamKey(AgentTaskHolderInfo holderInfo)
    {
        return holderInfo?.Parameters["stream"]?["key"]?.ToString();
    }
}
