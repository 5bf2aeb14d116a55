/*
 * Fetches the system coordinator key from the agents API at the BaseUri set in AppConfiguration.
 * The container registers it as scoped, and SystemCoordinatorKeyAccessor resolves it from a scope
 * of its own.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Ixtalor.Core.BasicDotNetMicroservice;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.HttpClientExtensions;
using Ixtalor.Core.Models.Agents.Api.Coordinators;

namespace Agent.System.HttpServices.Implementation;

public class AgentsApiHttpService : RestHttpClientFromOptions<AppConfiguration>, IAgentsApiHttpService
{
    private const string CoordinatorsController = "api/pl/agents/coordinators";

    private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(30);

    public AgentsApiHttpService(IOptions<AppConfiguration> optionsAccessor, HttpClient httpClient,
        ILoggerFactory loggerFactory, RestHttpClientOptions configuration, IHttpContextAccessor httpContextAccessor)
        : base(optionsAccessor, httpClient, loggerFactory, configuration, httpContextAccessor,
            new Uri(optionsAccessor.Value.BaseUri).ToString())
    {
    }

    public async Task<CoordinatorKeyViewModel> GetSystemCoordinatorKey()
    {
        // Resolves to api/pl/agents/coordinators/system-key, relative to the base address; the
        // request waits at most 30 seconds.
        var path = $"{CoordinatorsController}/system-key";
        var response = await Get<CoordinatorKeyViewModel>(path, _defaultTimeout);

        return response.ResultObject;
    }
}
