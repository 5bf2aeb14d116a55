using System.ComponentModel.DataAnnotations;
using Ixtalor.YamlEngine.Infrastructure;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Описывает действия.
/// </summary>
public class YamlActions : RenderableObject
{
    /// <summary>
    /// Возвращает идентификатор действия.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Возвращает или задает имя действия.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Возвращает оригинальный текст YAML, из которого получили объекст удалены комментарии
    /// </summary>
    [YamlIgnore]
    public string? OriginalScript { get; private set; }
    
    /// <summary>
    /// Возвращает или задает переменные окружения. Область действия - все <see cref="YamlJob"/>
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, string> Env { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Возвращает или задает настройки выполнения.
    /// </summary>
    public YamlSettings Settings { get; set; } = new YamlSettings();

    /// <summary>
    /// Возвращает или задает описания задач.
    /// </summary>
    [Required(ErrorMessage = "'jobs' are required")]
    public IEnumerable<YamlJob> Jobs { get; set; } = Array.Empty<YamlJob>();
    
    /// <summary>
    /// Возвращает или задает описания задач.
    /// </summary>
    [Required(ErrorMessage = "'continuous-jobs' are required")]
    public IEnumerable<YamlContinuousJob> ContinuousJobs { get; set; } = Array.Empty<YamlContinuousJob>();

    /// <summary>
    /// Задает OriginalScript, это был оригинальный текст YAML, из которого создали объект
    /// </summary>
    /// <param name="script"></param>
    internal void SetOriginalScript(string? script)
    {
        // The property is YamlIgnore and its setter private, so the source text is never filled by
        // deserialization; outside this class it is set only through this method. Null is accepted
        // and clears any earlier value.
        OriginalScript = script;
    }
}
