/*
 * Reads the scheduler version from the agents API and keeps it in process memory for an hour. The
 * base address comes from AppConfiguration.BaseUri, normalised through Uri. The cache key is built
 * from the class and method names, so every instance in the process shares one cached value.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Agent.Common.Abstract;
using Agent.Common.Models;
using Ixtalor.Core.BasicDotNetMicroservice;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.HttpClientExtensions;

namespace Agent.System.HttpServices.Implementation;

public class AgentSchedulerApiHttpService
    : RestHttpClientFromOptions<AppConfiguration>, IAgentSchedulerApiHttpService
{
    private const string SchedulerVersionController = "api/pl/agents/scheduler/version";
    private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _cacheExpirationTime = TimeSpan.FromHours(1);
    private readonly IMemoryCache _memoryCache;

    public AgentSchedulerApiHttpService(IOptions<AppConfiguration> optionsAccessor, HttpClient httpClient,
        ILoggerFactory loggerFactory, RestHttpClientOptions configuration, IHttpContextAccessor httpContextAccessor,
        IMemoryCache memoryCache) : base(
        optionsAccessor, httpClient, loggerFactory, configuration, httpContextAccessor,
        new Uri(optionsAccessor.Value.BaseUri).ToString())
    {
        _memoryCache = memoryCache;
    }

    /// <summary>
    /// Example: the first call issues a GET with a 10-second timeout and stores ResultObject; calls
    /// within the next hour get the stored value without a request, and the first call after expiry
    /// fetches again.
    /// </summary>
    public Task<SchedulerVersion> GetVersion()
    {
        var key = $"{nameof(AgentSchedulerApiHttpService)}.{nameof(GetVersion)}";

        return _memoryCache.GetOrCreateAsync(key, async cacheEntry =>
        {
            // Absolute rather than sliding: the entry expires one hour after creation, however
            // often it is read.
            cacheEntry.SetAbsoluteExpiration(_cacheExpirationTime);

            var response = await Get<SchedulerVersion>(SchedulerVersionController, _defaultTimeout);

            return response.ResultObject;
        });
    }
}
