namespace Agent.HttpPlugin.Models;

public class Config
{
    public string Method { get; set; } = "GET";
    public string Url { get; set; } = string.Empty;
    public Dictionary<string, string> QueryParams { get; set; } = [];
    public Dictionary<string, string> Headers { get; set; } = [];
    public string MediaType { get; set; } = "application/json";
    public int? Port { get; set; }
    public string? Body { get; set; }
    public CredentialModel? BasicAuth { get; set; }
    public ProxyModel? Proxy { get; set; }
    public bool Redirects { get; set; }
    public bool Insecure { get; set; }
}
