/*
 * Base class for the collector HTTP clients: a derived class builds the content and a relative
 * path, and Post sends them against the configured base URI with the userspace header and the
 * agent's bearer key. A non-success status throws.
 */
using System.Net.Http.Headers;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Microsoft.Extensions.Options;

namespace Agent.Common.HttpServices.Implementation;

/// <summary>
/// Posts to the collector under Settings.BaseUri with the userspace and the agent's key.
/// </summary>
public abstract class CollectorApiHttpService
{
    private static readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(30);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IKeyAccessor _keyAccessor;
    private readonly Uri _baseUri;

    protected CollectorApiHttpService(IHttpClientFactory httpClientFactory, IKeyAccessor keyAccessor, IOptions<Settings> settings)
    {
        _httpClientFactory = httpClientFactory;
        _keyAccessor = keyAccessor;
        _baseUri = new Uri(settings.Value.BaseUri);
    }

    protected async Task Post(string path, HttpContent content, long userspaceId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, path)) { Content = content };
        request.Headers.Add(AppConstants.Collector.UserspaceHeader, userspaceId.ToString());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _keyAccessor.Value);

        using var client = _httpClientFactory.CreateClient();
        // Each created client gets a 30-second timeout.
        client.Timeout = _defaultTimeout;
        using var response = await client.SendAsync(request, cancellationToken);
        // Throws HttpRequestException on any non-2xx status, so callers see a rejected post as an
        // exception.
        response.EnsureSuccessStatusCode();
    }
}
