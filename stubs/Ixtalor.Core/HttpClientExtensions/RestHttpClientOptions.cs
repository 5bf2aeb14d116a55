// Stand-in for Ixtalor.Core.HttpClientExtensions: the REST client options the system agent configures.
namespace Ixtalor.Core.HttpClientExtensions;

public class RestHttpClientOptions
{
    public RestHttpClientHeaderOptions Headers { get; private set; } = new();

    public void ConfigHeaders(RestHttpClientHeaderOptions headers) => Headers = headers;
}

public class RestHttpClientHeaderOptions
{
    /// <summary>
    /// Headers of the current HttpContext passed on with each request.
    /// </summary>
    public List<string> ForwardedHeaders { get; } = [];

    public void AddForwardedHeader(string headerName) => ForwardedHeaders.Add(headerName);
}

public class RestHttpClientResult<T>
{
    public T ResultObject { get; init; }
}
