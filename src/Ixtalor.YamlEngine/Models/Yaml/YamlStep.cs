using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Ixtalor.YamlEngine.Infrastructure;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Описывает шаг выполнения.
/// </summary>
public class YamlStep : RenderableObject, IExecutable
{
    /// <summary>
    /// Возвращает или задает идентификатор шага.
    /// </summary>
    /// <remarks>Можно использовать вместо <code>Name</code> для обращения к шагу.</remarks>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Возвращает или задает имя шага.
    /// </summary>
    public string? Name { get; set; }

    private int _index;

    [YamlIgnore]
    public int Index
    {
        get => _index;
        // Setting the index names an unnamed step after it; for example, index 3 gives Name "3".
        // An explicit name is kept, and since the name is then set, later index changes do not
        // rename it.
        set
        {
            _index = value;

            if (Name is null)
            {
                Name = _index.ToString();
            }
        }
    }

    /// <summary>
    /// Возвращает или задает переменные окружения.
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, string?> Env { get; set; } = new Dictionary<string, string?>();

    /// <summary>
    /// Возвращает или задает настройки выполнения.
    /// </summary>
    public YamlSettings Settings { get; set; } = new YamlSettings();

    /// <summary>
    /// Возвращает или задает команду для запуска.
    /// </summary>
    [RenderableProperty(false)]
    public string? Run { get; set; }

    /// <summary>
    /// Возвращает или задает команду для запуска плагина.
    /// </summary>
    [RenderableProperty(false)]
    public string? Plugin { get; set; }

    /// <summary>
    /// Возвращает или задает параметры команды.
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object?> With { get; set; } = new Dictionary<string, object?>();
    
    /// <summary>
    /// Возвращает или задает защищенные параметры команды.
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object?> WithSecured { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Возвращает или задает выходные переменные.
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, object?> Outputs { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Возвращает или задает хранимые переменные
    /// </summary>
    [RenderableProperty(false)] public IDictionary<string, object?> Store { get; set; } = new Dictionary<string, object?>();

    /// <summary>
    /// Env is rendered in an earlier pass of its own.
    /// </summary>
    private static readonly string[] _prerenderProps = { nameof(Env) };

    public void Prerender(IDictionary<string, object?> variables)
    {
        Render(variables, _prerenderProps);
    }

    private static readonly string[] _postrenderProps = new[] { nameof(Outputs), nameof(Store) };

    /// <summary>
    /// Renders every public property marked RenderableProperty except Outputs and Store, which wait
    /// for Postrender. Env is not excluded, so it is rendered again here after Prerender.
    /// </summary>
    public void Render(IDictionary<string, object?> variables)
    {
        // Reflection on GetType() also picks up marked properties that a subclass adds.
        var propNames = GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.IsDefined(typeof(RenderablePropertyAttribute)))
            .Select(x => x.Name)
            .Except(_postrenderProps)
            .ToArray();

        Render(variables, propNames);
    }

    public void Postrender(IDictionary<string, object?> variables)
    {
        Render(variables, _postrenderProps);
    }
}
