/*
 * Reads an artifact's send-to setting from YAML into YamlSendSettings. A scalar "ixtalor" or
 * "system" sets System. A mapping whose first key is "api" has that value deserialized as
 * YamlApiRequestSettings. Any other mapping is skipped and gives empty settings. Writing is not
 * supported.
 */
using Ixtalor.YamlEngine.Models.Yaml;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Infrastructure.Yaml;

internal class SendSettingsConverter : IYamlTypeConverter
{
    private static readonly string[] _sendToSystem = {"ixtalor", "system"};

    private const string SendToApi = "api";

    public bool Accepts(Type type)
    {
        return type == typeof(YamlSendSettings);
    }

    public object? ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        var result = new YamlSendSettings();

        // Any other scalar is consumed here, so the following Consume finds no mapping start and
        // throws.
        if (parser.TryConsume<YamlDotNet.Core.Events.Scalar>(out var scalar) && _sendToSystem.Contains(scalar.Value))
        {
            result.System = true;
            return result;
        }
        
        parser.Consume<YamlDotNet.Core.Events.MappingStart>();
        
        // Only the first key is checked. After api the mapping must end, so an api key followed by
        // more keys makes the MappingEnd consume throw. If the first key is not api, its value and
        // all later entries are skipped.
        if (parser.TryConsume<YamlDotNet.Core.Events.Scalar>(out var subScalar) && subScalar.Value == SendToApi)
        {
            result.Api = (YamlApiRequestSettings)rootDeserializer(typeof(YamlApiRequestSettings));
            parser.Consume<YamlDotNet.Core.Events.MappingEnd>();
            return result;
        }

        while (!parser.TryConsume<YamlDotNet.Core.Events.MappingEnd>(out _))
        {
            parser.SkipThisAndNestedEvents();
        }

        return result;
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type, ObjectSerializer serializer)
    {
        throw new NotSupportedException();
    }
}
