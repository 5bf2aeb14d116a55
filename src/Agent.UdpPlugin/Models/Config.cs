using Agent.UdpPlugin.Configuration;
using System.Net;
using System.Text.Json.Serialization;

namespace Agent.UdpPlugin.Models;

internal class Config
{

    /// <summary>
    /// The converter reads Listen as an address string; the default IPAddress.Any listens on every
    /// IPv4 interface.
    /// </summary>
    [JsonConverter(typeof(IPAddressConverter))]
    public IPAddress Listen { get; set; } = IPAddress.Any;

    public int Port { get; set; } = 5170;

    public string Separator { get; set; } = "\n";

    public int? BufferSize { get; set; }

    public string BufferType { get; set; } = "memory";

    /// <summary>
    /// Default is 32 * 1024 = 32768.
    /// </summary>
    public int ChunkSize { get; set; } = 32 * 1024;

    public string StreamKey { get; set; } = string.Empty;

    public string? BufferInputName { get; set; }

    public string Format { get; set; } = "json";

    public long TaskId { get; set; } 

    public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();

}
