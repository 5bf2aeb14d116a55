using Agent.HttpPlugin.Models;
using Microsoft.AspNetCore.WebUtilities;
using System.Net;

namespace Agent.HttpPlugin.Helpers;

public static class HttpClientHelper
{
    public static HttpClientHandler GetHandler(bool allowAutoRedirect, bool insecure, ProxyModel proxy)
    {
        HttpClientHandler requestHandler = new()
        {
            AllowAutoRedirect = allowAutoRedirect
        };

        if(insecure)
        {
            requestHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }

        if (proxy == null)
            return requestHandler;

        requestHandler.Proxy = new WebProxy(proxy.Address, false, proxy.Bypasslist, new NetworkCredential(proxy.Credentials?.Login, proxy.Credentials?.Password));

        return requestHandler;

    }

    public static HttpRequestMessage GetRequest(string method, string uri, Dictionary<string, string> queryParams, int? port, string? body, string mediaType)
    {
        return new HttpRequestMessage
        {
            Method = new HttpMethod(method),
            RequestUri = BuildUri(uri, queryParams, port),
            Content = new StringContent(body ?? String.Empty, System.Text.Encoding.UTF8, mediaType)
        };
    }


    public static void Configure(HttpClient client, Dictionary<string, string> headers, CredentialModel basicAuth)
    {

        AddHeaders(client, headers);
        AddBasicAuthentification(client, basicAuth);
    }

    private static void AddHeaders(HttpClient client, Dictionary<string, string> headers)
    {
        foreach (var header in headers)
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
    }

    private static void AddBasicAuthentification(HttpClient client, CredentialModel basicAuth)
    {
        if (basicAuth is null)
            return;
        
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            AuthenticationSchemes.Basic.ToString(),
            Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes($"{basicAuth.Login}:{basicAuth.Password}")));
    }

    private static Uri BuildUri(string url, Dictionary<string, string> queryParams, int? port)
    {
        var requestUri = QueryHelpers.AddQueryString(url, queryParams);
        
        if (!port.HasValue)
            return new Uri(requestUri);

        var uriBuilder = new UriBuilder(requestUri)
        {
            Port = port.Value
        };

        return uriBuilder.Uri;
    }
}
