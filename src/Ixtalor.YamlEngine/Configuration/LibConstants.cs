/*
 * Shares one set of Newtonsoft.Json settings, which writes enums as strings and adds three library
 * converters, plus a serializer built from those settings.
 */
using Ixtalor.YamlEngine.Configuration.Converters;
using Newtonsoft.Json;

namespace Ixtalor.YamlEngine.Configuration;

/// <summary>
/// Constants
/// </summary>
internal class LibConstants
{
    public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
    {
        Converters =
        {
            new Newtonsoft.Json.Converters.StringEnumConverter(),
            new JsonArrayConverter(),
            new JsonObjectConverter(),
            new JsonValueConverter()
        }
    };

    /// <summary>
    /// RenderableObject uses this serializer to turn the render variables into a JObject.
    /// </summary>
    public static readonly JsonSerializer JsonSerializer = JsonSerializer.Create(JsonSerializerSettings);
}
