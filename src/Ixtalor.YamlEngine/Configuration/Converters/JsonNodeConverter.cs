using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtalor.YamlEngine.Configuration.Converters;

/// <summary>
/// Writes and reads a System.Text.Json node with Newtonsoft.Json, as the JSON it holds.
/// </summary>
internal abstract class JsonNodeConverter<T> : JsonConverter<T> where T : JsonNode
{
    public override void WriteJson(JsonWriter writer, T? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        JToken.Parse(value!.ToJsonString()).WriteTo(writer);
    }

    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue,
        Newtonsoft.Json.JsonSerializer serializer)
    {
        return JsonNode.Parse(JToken.Load(reader).ToString(Formatting.None)) as T;
    }
}
