namespace Ixtalor.YamlEngine.Infrastructure;

/// <summary>
/// Пометка свойства объекта для Liquid рендеринга
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class RenderablePropertyAttribute : Attribute
{
    public bool ConvertToJson { get; set; }

    /// <summary>
    /// Defaults to false; the named property can also set it.
    /// </summary>
    public RenderablePropertyAttribute(bool convertToJson = false)
    {
        ConvertToJson = convertToJson;
    }
}
