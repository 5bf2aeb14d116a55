using Ixtalor.YamlEngine.Infrastructure;
using YamlDotNet.Serialization;

namespace Ixtalor.YamlEngine.Models.Yaml.Abstract;

/// <summary>
/// Describes a job.
/// </summary>
public abstract class Job : RenderableObject
{
    /// <summary>
    /// Возвращает идентификатор задачи.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// Returns or sets the name of the job.
    /// </summary>
    public string? Name { get; set; }

    private int _index;

    [YamlIgnore]
    public int Index
    {
        get => _index;
        // Setting the index names an unnamed job after it; for example, index 2 gives Name "2". An
        // explicit name is kept, and later index changes do not rename it.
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
    /// Returns or sets the environment variables for the job.
    /// </summary>
    [RenderableProperty(false)]
    public IDictionary<string, string?> Env { get; set; } = new Dictionary<string, string?>();

    /// <summary>
    /// Returns or sets the execution settings for the job.
    /// </summary>
    public YamlSettings Settings { get; set; } = new YamlSettings();

    /// <summary>
    /// Returns or sets the steps of the job.
    /// </summary>
    public IEnumerable<YamlStep> Steps { get; set; } = Array.Empty<YamlStep>();

    /// <summary>
    /// Hook called after rendering; the base does nothing.
    /// </summary>
    public virtual void Postrender(IDictionary<string, object?> variables)
    {
    }
}
