using Ixtalor.YamlEngine.Infrastructure;
using Ixtalor.YamlEngine.Infrastructure.Yaml;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Артифакт, который можно отправить куда-нибудь.
/// </summary>
public class YamlArtifact : RenderableObject
{
    /// <summary>
    /// SendTo is rendered before the artifact's own properties such as Data, Paths and Files. The
    /// propNames argument is not passed on, because base.Render receives only the variables. A
    /// caller's list of names therefore has no effect here. SendTo must not be null; it defaults to
    /// a new instance.
    /// </summary>
    public override void Render(IDictionary<string, object?> variables, params string[] propNames)
    {
        SendTo.Render(variables);
        base.Render(variables);
    }

    /// <summary>
    /// Возвращает или задает имя
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Возвращает или задает тип
    /// </summary>
    public string? Type { get; set; }
    
    /// <summary>
    /// Возвращает или задает данные
    /// </summary>
    [RenderableProperty(false, ConvertToJson = true)]
    public object? Data { get; set; }
    
    /// <summary>
    /// Возвращает или задает параметры его отправки
    /// </summary>
    [YamlConverter(typeof(SendSettingsConverter))]
    public YamlSendSettings SendTo { get; set; } = new YamlSendSettings();

    /// <summary>
    /// Возвращает или задает каталоги для поиска файлов
    /// </summary>
    [RenderableProperty(false)]
    public IEnumerable<string> Paths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Возвращает или задает файлы, которые нужно отправить
    /// </summary>
    [RenderableProperty(false)]
    public IEnumerable<string> Files { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// Возвращает или задает максимальный размер пачки для отправки
    /// </summary>
    public int MaxBatchSize { get; set; }
    
    /// <summary>
    /// Возвращает или задает таймаут для отправки
    /// </summary>
    public string SendTimeout { get; set; } = "30s";
    
    /// <summary>
    /// Возвращает или задает минимальное время ожидания
    /// повторной попытки отправки
    /// </summary>
    public string SendMinBackoff { get; set; } = "30ms";
    
    /// <summary>
    /// Возвращает или задает максимальное время ожидания
    /// повторной попытки отправки
    /// </summary>
    public string SendMaxBackoff { get; set; } = "5s";
}
