using Ixtalor.YamlEngine.Models.Yaml.Abstract;

namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Describes a continuous job.
/// </summary>
public class YamlContinuousJob : Abstract.Job
{
    /// <summary>
    /// Returns or sets the initial step of the continuous job.
    /// </summary>
    public YamlStep InitStep { get; set; } = new YamlStep();
}
