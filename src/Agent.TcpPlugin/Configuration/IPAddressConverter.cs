using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.TcpPlugin.Configuration;

internal class IPAddressConverter : JsonConverter<IPAddress>
{
    /// <inheritdoc />
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IPAddress);
    }

    /// <inheritdoc />
    public override IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var ipString = reader.GetString();

        // A JSON null gives a null address, and a malformed string makes IPAddress.Parse throw a
        // FormatException.
        return ipString is not null ? IPAddress.Parse(ipString) : null;
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, IPAddress? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            return;
        }

        writer.WriteStringValue(value.ToString());
    }
}
