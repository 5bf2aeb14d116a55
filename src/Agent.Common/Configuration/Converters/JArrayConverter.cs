/*
 * System.Text.Json converter for Newtonsoft JArray. Reading takes the raw text of the current JSON
 * value and parses it as an array. Writing emits the array's ToString text as a raw value, which
 * the writer validates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Agent.Common.Configuration.Converters;

internal class JArrayConverter : JsonConverter<JArray>
{
    public override JArray Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var jsonDoc = JsonDocument.ParseValue(ref reader);
        var root = jsonDoc.RootElement;
        return JArray.Parse(root.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, JArray value, JsonSerializerOptions options)
    {
        writer.WriteRawValue(value.ToString(), skipInputValidation: false);
    }
}
