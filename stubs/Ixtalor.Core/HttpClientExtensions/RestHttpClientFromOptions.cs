// Stand-in for Ixtalor.Core.HttpClientExtensions' REST client: JSON GETs under a base address,
// forwarding the configured headers of the current HttpContext.
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixtalor.Core.HttpClientExtensions;

public abstract class RestHttpClientFromOptions<TOptions> where TOptions : class
{
    private static readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private readonly RestHttpClientOptions _configuration;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly Uri _baseUri;

    protected RestHttpClientFromOptions(IOptions<TOptions> optionsAccessor, HttpClient httpClient,
        ILoggerFactory loggerFactory, RestHttpClientOptions configuration, IHttpContextAccessor httpContextAccessor,
        string baseUri)
    {
        _httpClient = httpClient;
        _logger = loggerFactory.CreateLogger(GetType());
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
        _baseUri = new Uri(baseUri);
    }

    protected async Task<RestHttpClientResult<T>> Get<T>(string path, TimeSpan timeout)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUri, path));
        var headers = _httpContextAccessor.HttpContext?.Request.Headers;
        foreach (var name in _configuration.Headers.ForwardedHeaders)
        {
            if (headers != null && headers.TryGetValue(name, out var value))
            {
                request.Headers.TryAddWithoutValidation(name, value.ToArray());
            }
        }

        using var cancellationTokenSource = new CancellationTokenSource(timeout);
        _logger.LogDebug("GET {Uri}", request.RequestUri);
        using var response = await _httpClient.SendAsync(request, cancellationTokenSource.Token);
        response.EnsureSuccessStatusCode();

        return new RestHttpClientResult<T>
        {
            ResultObject = (await response.Content.ReadFromJsonAsync<T>(_serializerOptions, cancellationTokenSource.Token))!
        };
    }
}
