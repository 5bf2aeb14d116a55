/*
 * System.Text.Json converter for Newtonsoft JObject. Reading takes the raw text of the current
 * JSON value and parses it as an object. Writing emits the object's ToString text as a raw value,
 * which the writer validates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Agent.Common.Configuration.Converters;

internal class JObjectConverter : JsonConverter<JObject>
{
    public override JObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var jsonDoc = JsonDocument.ParseValue(ref reader);
        var root = jsonDoc.RootElement;
        return JObject.Parse(root.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, JObject value, JsonSerializerOptions options)
    {
        writer.WriteRawValue(value.ToString(), skipInputValidation: false);
    }
}
