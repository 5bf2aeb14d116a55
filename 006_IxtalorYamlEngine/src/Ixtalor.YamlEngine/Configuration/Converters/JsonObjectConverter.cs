using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Configuration.Converters;

/// <summary>
/// Writes and reads a System.Text.Json <see cref="JsonObject"/> with Newtonsoft.Json.
/// </summary>
internal class JsonObjectConverter : JsonConverter<JsonObject>
{
    public override void WriteJson(JsonWriter writer, JsonObject? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        JToken.Parse(value!.ToJsonString()).WriteTo(writer);
    }

    public override JsonObject? ReadJson(JsonReader reader, Type objectType, JsonObject? existingValue, bool hasExistingValue,
        Newtonsoft.Json.JsonSerializer serializer)
    {
        return JsonNode.Parse(JToken.Load(reader).ToString(Formatting.None))?.AsObject();
    }
}
