namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Настройки выполнения.
/// </summary>
public class YamlSettings
{
    /// <summary>
    /// Возвращает или задает командную строку для выполнения.
    /// </summary>
    public string? Shell { get; set; }

    /// <summary>
    /// Возвращает или задает каталог для выполнения.
    /// </summary>
    public string? Directory { get; set; }
}
