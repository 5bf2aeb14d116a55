/*
 * Fetches the scheduler version from the configured base URI and caches the result in memory for
 * one hour. The cache key is built only from the class and method names, so every caller that
 * shares the memory cache gets the same entry until it expires.
 */
namespace Agent.Default.HttpServices.Implementation;

using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

public class AgentSchedulerApiHttpService : IAgentSchedulerApiHttpService
{
    private const string SchedulerVersionController = "api/public/pl/v1/agents/scheduler/version";
    private readonly string _baseUri;
    private readonly IMemoryCache _memoryCache;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _cacheExpirationTime = TimeSpan.FromHours(1);

    public AgentSchedulerApiHttpService(
        IMemoryCache memoryCache,
        IOptions<Settings> settings,
        IHttpClientFactory httpClientFactory)
    {
        _baseUri = settings.Value.BaseUri;
        _memoryCache = memoryCache;
        _httpClientFactory = httpClientFactory;
    }

    public Task<SchedulerVersion> GetVersion()
    {
        var cacheKey = $"{nameof(AgentSchedulerApiHttpService)}.{nameof(GetVersion)}";

        return _memoryCache.GetOrCreateAsync(cacheKey, async x =>
        {
            x.SetAbsoluteExpiration(_cacheExpirationTime);

            var requestUri = new Uri(new Uri(_baseUri), SchedulerVersionController);

            using var client = _httpClientFactory.CreateClient();

            client.Timeout = _defaultTimeout;

            var response = await client.GetAsync(requestUri);

            // Any non-success status throws here, before the body is read.
            response.EnsureSuccessStatusCode();

            using var responseStream = await response.Content.ReadAsStreamAsync();

            // A JSON null body becomes an empty SchedulerVersion, so a null is never returned.
            return await System.Text.Json.JsonSerializer.DeserializeAsync<SchedulerVersion>(
                       responseStream,
                       AppConstants.Defaults.SerializerOptions) ??
                   new SchedulerVersion();
        })!;
    }
}
