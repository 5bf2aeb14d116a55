using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Configuration.Converters;

/// <summary>
/// Writes and reads a System.Text.Json <see cref="JsonValue"/> with Newtonsoft.Json.
/// </summary>
internal class JsonValueConverter : JsonConverter<JsonValue>
{
    public override void WriteJson(JsonWriter writer, JsonValue? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        JToken.Parse(value!.ToJsonString()).WriteTo(writer);
    }

    public override JsonValue? ReadJson(JsonReader reader, Type objectType, JsonValue? existingValue, bool hasExistingValue,
        Newtonsoft.Json.JsonSerializer serializer)
    {
        return JsonNode.Parse(JToken.Load(reader).ToString(Formatting.None))?.AsValue();
    }
}
