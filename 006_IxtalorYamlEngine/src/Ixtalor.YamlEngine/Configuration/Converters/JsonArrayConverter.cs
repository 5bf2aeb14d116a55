using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Configuration.Converters;

/// <summary>
/// Writes and reads a System.Text.Json <see cref="JsonArray"/> with Newtonsoft.Json.
/// </summary>
internal class JsonArrayConverter : JsonConverter<JsonArray>
{
    public override void WriteJson(JsonWriter writer, JsonArray? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        JToken.Parse(value!.ToJsonString()).WriteTo(writer);
    }

    public override JsonArray? ReadJson(JsonReader reader, Type objectType, JsonArray? existingValue, bool hasExistingValue,
        Newtonsoft.Json.JsonSerializer serializer)
    {
        return JsonNode.Parse(JToken.Load(reader).ToString(Formatting.None))?.AsArray();
    }
}
