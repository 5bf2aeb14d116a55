using System.Net;
using System.Text.Json.Serialization;
using Agent.TcpPlugin.Configuration;

namespace Agent.TcpPlugin.Models;

/// <summary>
/// Listen carries its own converter because System.Text.Json has no built-in IPAddress support; the
/// default IPAddress.Any binds every interface.
/// </summary>
internal class Config
{
    /// <summary>
    /// The IP address to listen at for all interfaces.
    /// </summary>
    [JsonConverter(typeof(IPAddressConverter))]
    public IPAddress Listen { get; set; } = IPAddress.Any;

    /// <summary>
    /// The port to bind.
    /// </summary>
    public int Port { get; set; } = 5170;

    /// <summary>
    /// The character to split data on.
    /// </summary>
    public string Separator { get; set; } = "\n";

    /// <summary>
    /// Task buffer type.
    /// </summary>
    public string BufferType { get; set; } = "memory";

    /// <summary>
    /// Max data size.
    /// </summary>
    public int ChunkSize { get; set; } = 32768;

    /// <summary>
    /// Stream key.
    /// </summary>
    public string StreamKey { get; set; } = string.Empty;

    /// <summary>
    /// Parsing input data format.
    /// </summary>
    public string Format { get; set; } = "json";

    /// <summary>
    /// Custom fields to add to parsed data.
    /// </summary>
    public Dictionary<string, object> CustomFields { get; set; } = new();

    /// <summary>
    /// These two stay null when absent from the JSON, unlike the other settings, which fall back to
    /// defaults.
    /// </summary>
    public int? BufferSize { get; set; }

    public string? BufferInputName { get; set; }

    /// <summary>
    /// Defaults to 0 when absent.
    /// </summary>
    public long TaskId { get; set; }
}
