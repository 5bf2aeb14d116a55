using System.ComponentModel.DataAnnotations;
using Ixtalor.YamlEngine.Infrastructure;
using Ixtalor.YamlEngine.Models.Yaml.Abstract;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Описывает задачу.
/// </summary>
public class YamlJob : Abstract.Job
{
    private static readonly string[] _postrenderProps = { nameof(Store) };

    /// <summary>
    /// Artifacts are rendered before Store. Store is the only one of this job's own properties
    /// rendered in this pass, and the base hook adds nothing.
    /// </summary>
    public override void Postrender(IDictionary<string, object?> variables)
    {
        base.Postrender(variables);

        foreach (var artifact in Artifacts)
        {
            artifact.Render(variables);
        }
        
        Render(variables, _postrenderProps);
    }

    /// <summary>
    /// Возвращает или задает хранимые переменные
    /// <remarks>Сюда можно будет вытаскивать переменные из файла или из базы данных</remarks>
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object?> Store { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Возвращает или задает параметры артефактов
    /// </summary>
    public IEnumerable<YamlArtifact> Artifacts { get; set; } = Array.Empty<YamlArtifact>();

    /// <summary>
    /// Возвращает настройки Логгирования
    /// </summary>
    public YamlLogSettings Logging { get; set; } = new YamlLogSettings();
}
