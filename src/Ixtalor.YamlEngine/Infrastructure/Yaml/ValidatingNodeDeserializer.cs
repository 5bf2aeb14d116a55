/*
 * Wraps another YamlDotNet node deserializer and runs DataAnnotations validation on each object it
 * produces, checking all properties. A failing attribute such as Required throws
 * ValidationException during deserialization.
 */
using YamlDotNet.Serialization;
using System.ComponentModel.DataAnnotations;
using YamlDotNet.Core;

namespace Ixtalor.YamlEngine.Infrastructure.Yaml;

/// <summary>
/// Валидация при десериализации
/// </summary>
internal class ValidatingNodeDeserializer : INodeDeserializer
{
    private readonly INodeDeserializer _nodeDeserializer;

    public ValidatingNodeDeserializer(INodeDeserializer nodeDeserializer)
    {
        _nodeDeserializer = nodeDeserializer;
    }

    public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object?> nestedObjectDeserializer, out object? value, ObjectDeserializer rootDeserializer)
    {
        // When the inner deserializer declines the node, nothing is validated, and false lets
        // YamlDotNet try the next deserializer.
        if (!_nodeDeserializer.Deserialize(reader, expectedType, nestedObjectDeserializer, out value, rootDeserializer)) return false;
        var context = new ValidationContext(value!, null, null);
        Validator.ValidateObject(value!, context, true);
        return true;
    }
}
