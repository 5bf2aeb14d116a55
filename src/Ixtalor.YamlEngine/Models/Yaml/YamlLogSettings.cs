namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Настройки Логгирования
/// </summary>
public class YamlLogSettings
{
    /// <summary>
    /// Возвращает или задает сохранение лога в артефакт
    /// </summary>
    public bool Save { get; set; }
    
    /// <summary>
    /// Возвращает или задает уровень логгирования
    /// </summary>
    public string? Level { get; set; }
}
