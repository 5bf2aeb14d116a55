using System.Text.Json.Nodes;

namespace Ixtalor.YamlEngine.Configuration.Converters;

/// <summary>
/// Writes and reads a System.Text.Json <see cref="JsonObject"/> with Newtonsoft.Json.
/// </summary>
internal class JsonObjectConverter : JsonNodeConverter<JsonObject>
{
}
