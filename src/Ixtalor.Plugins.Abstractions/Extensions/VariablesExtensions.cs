/*
 * Converts between a plugin's variables and typed models through System.Text.Json. ToConfig folds
 * mixed values (Newtonsoft tokens, JsonNodes, dictionaries, lists, plain objects) into one
 * JsonNode tree and then deserializes it leniently. ToResult serializes a model into a dictionary
 * of JsonNode values.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace Ixtalor.Plugins.Abstractions.Extensions;

public static class VariablesExtensions
{
    private static readonly JsonSerializerOptions _configOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new BooleanConverter() }
    };

    private static readonly JsonSerializerOptions _resultOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a plugin's config from its variables; names match case-insensitively.
    /// </summary>
    public static T ToConfig<T>(this IDictionary<string, object> variables) where T : new()
    {
        var node = ToNode(variables);
        return node.Deserialize<T>(_configOptions) ?? new T();
    }

    /// <summary>
    /// Turns a plugin's result model into the step's outputs.
    /// </summary>
    public static IDictionary<string, object> ToResult(this object model)
    {
        // Web defaults name keys in camelCase, so a property ExitCode becomes the key "exitCode".
        var node = JsonSerializer.SerializeToNode(model, model.GetType(), _resultOptions)!.AsObject();
        // Each value is cloned because a JsonNode can have only one parent, and the clone is
        // detached from this object. JSON nulls stay null.
        return node.ToDictionary(x => x.Key, x => (object)x.Value?.DeepClone()!);
    }

    /// <summary>
    /// String is matched before IEnumerable so text stays a scalar and does not become a char
    /// array. IDictionary is matched before IEnumerable so maps become objects. A JToken is
    /// rendered as compact JSON and parsed again.
    /// </summary>
    private static JsonNode? ToNode(object? value) => value switch
    {
        null => null,
        JsonNode node => node.DeepClone(),
        JToken token => JsonNode.Parse(token.ToString(Newtonsoft.Json.Formatting.None)),
        string text => JsonValue.Create(text),
        IDictionary dictionary => new JsonObject(dictionary.Keys.Cast<object>()
            .Select(key => KeyValuePair.Create(key.ToString()!, ToNode(dictionary[key])))),
        IEnumerable items => new JsonArray(items.Cast<object?>().Select(ToNode).ToArray()),
        _ => JsonSerializer.SerializeToNode(value, value.GetType())
    };

    /// <summary>
    /// Reads booleans that come as strings, as rendered templates give them.
    /// </summary>
    private class BooleanConverter : JsonConverter<bool>
    {
        /// <summary>
        /// A string such as "true" or "False" goes through bool.Parse, which ignores case. Any
        /// other text throws FormatException.
        /// </summary>
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.String ? bool.Parse(reader.GetString()!) : reader.GetBoolean();

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
            => writer.WriteBooleanValue(value);
    }
}
