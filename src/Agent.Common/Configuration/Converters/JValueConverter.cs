/*
 * Converts Newtonsoft JValue to and from single System.Text.Json tokens. Reading maps strings,
 * numbers, booleans and null. Writing picks the writer method from the JValue's token type and
 * falls back to normal serialisation of the wrapped value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Agent.Common.Configuration.Converters;

internal class JValueConverter : JsonConverter<JValue>
{
    public override JValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only primitive tokens are handled; a start of an object or array throws JsonException.
        return reader.TokenType switch
        {
            JsonTokenType.String => new JValue(reader.GetString()),
            JsonTokenType.Number when reader.TryGetInt64(out var l) => new JValue(l),
            JsonTokenType.Number => new JValue(reader.GetDouble()),
            JsonTokenType.True => new JValue(true),
            JsonTokenType.False => new JValue(false),
            JsonTokenType.Null => JValue.CreateNull(),
            _ => throw new JsonException($"Unsupported token type {reader.TokenType}")
        };
    }

    public override void Write(Utf8JsonWriter writer, JValue value, JsonSerializerOptions options)
    {
        switch (value.Type)
        {
            case Newtonsoft.Json.Linq.JTokenType.Null:
            // Undefined has no JSON form, so it is written as null.
            case Newtonsoft.Json.Linq.JTokenType.Undefined:
                writer.WriteNullValue();
                break;
            case Newtonsoft.Json.Linq.JTokenType.Boolean:
                writer.WriteBooleanValue(value.Value<bool>());
                break;
            case Newtonsoft.Json.Linq.JTokenType.Integer:
                writer.WriteNumberValue(value.Value<long>());
                break;
            case Newtonsoft.Json.Linq.JTokenType.Float:
                writer.WriteNumberValue(value.Value<double>());
                break;
            case Newtonsoft.Json.Linq.JTokenType.String:
                writer.WriteStringValue(value.Value<string>());
                break;
            default:
                // Other types, such as dates, are serialised with the wrapped value's runtime
                // type, or as object when that value is null.
                JsonSerializer.Serialize(writer, value.Value, value.Value?.GetType() ?? typeof(object), options);
                break;
        }
    }
}
