using Ixtalor.YamlEngine.Infrastructure;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Описывает параметры отправки артефактов на API
/// </summary>
public class YamlApiRequestSettings : RenderableObject
{ 
    /// <summary>
    /// Возвращает или задает метод HTTP запроса (POST, GET, PUT etc.)
    /// </summary>
    [RenderableProperty(false)]
    public string Method { get; set; } = "POST";
    
    /// <summary>
    /// Возвращает или задает адрес запроса
    /// </summary>
    [RenderableProperty(false)]
    public string Uri { get; set; } = string.Empty;

    /// <summary>
    /// Возвращает или задает HTTP заголовки запроса
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object> Headers { get; set; } 
        = new Dictionary<string, object>();

    /// <summary>
    /// Возвращает или задает параметры запроса
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object?> QueryParams { get; set; }
        = new Dictionary<string, object?>();

    /// <summary>
    /// Возвращает или задает типы данных запросов и ответов
    /// </summary>
    [RenderableProperty(false)]
    public string MediaType { get; set; } = "application/json";
}
