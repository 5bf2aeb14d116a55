/*
 * Sends one configurable HTTP request as a plugin task and returns the response as a result
 * dictionary. Run turns the variables into a Config, builds the handler, client and request
 * through HttpClientHelper, and sends the request. GetResponseResult then turns the response into
 * a model that ToResult converts.
 */
using Ixtalor.Plugins.Abstractions;
using Ixtalor.Plugins.Abstractions.Exceptions;
using Ixtalor.Plugins.Abstractions.Extensions;
using Agent.HttpPlugin.Helpers;
using Agent.HttpPlugin.Models;
using System.Text.Json.Nodes;

namespace Agent.HttpPlugin;

public class PluginTaskStrategy : IPluginTaskStrategy
{
    public PluginTaskStrategy()
    {
    }


    public async Task<IDictionary<string, object>> Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, CancellationToken cancellationToken)
    {
        var config = variables.ToConfig<Config>();
        // A missing or whitespace-only Url stops the task before any handler or client is created.
        if (string.IsNullOrWhiteSpace(config.Url))
            throw new PluginNotConfiguredException(null);

        using var requestHandler = HttpClientHelper.GetHandler(
            config.Redirects,
            config.Insecure,
            config.Proxy);

        using var httpClient = new HttpClient(requestHandler);
        HttpClientHelper.Configure(httpClient, config.Headers, config.BasicAuth);

        using var request = HttpClientHelper.GetRequest(config.Method, config.Url, config.QueryParams, config.Port, config.Body, config.MediaType);
        using var response = await httpClient.SendAsync(request, cancellationToken);

        return (await GetResponseResult(response, cancellationToken)).ToResult();
    }

    static async Task<HttpResponseModel> GetResponseResult(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read before any checks, so error and empty responses still return their
        // text.
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        HttpResponseModel result = new()
        {
            StatusCode = (int)response.StatusCode,
            Headers = response.Headers.ToDictionary(x => x.Key, x => (object)x.Value),
            IsSuccessStatusCode = response.IsSuccessStatusCode
        };

        if (!response.IsSuccessStatusCode)
        {
            result.ResponseData = content;
            return result;
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            result.ResponseData = content;
            return result;
        }

        // Only an exact application/json media type is parsed into a JsonNode, so
        // application/problem+json stays a string; invalid JSON makes Parse throw.
        result.ResponseData = response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(content) : content;

        return result;
    }
}
