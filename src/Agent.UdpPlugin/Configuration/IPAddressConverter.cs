using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.UdpPlugin.Configuration;

internal class IPAddressConverter : JsonConverter<IPAddress>
{
    /// <summary>
    /// An override for the CanConvert method on the converter.
    /// This converter only understands IPAddress types.
    /// </summary>
    /// <returns>Whether the type being converted is an IPAddress</returns>
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(IPAddress);
    }

    public override IPAddress? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null token yields a null address; any other string must be a valid IPv4 or IPv6
        // address, or IPAddress.Parse throws FormatException.
        var str = reader.GetString();
        if (str != null)
            return IPAddress.Parse(str);

        return null;
    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        if (value == null) return;
        writer.WriteStringValue(value.ToString());
    }
}
