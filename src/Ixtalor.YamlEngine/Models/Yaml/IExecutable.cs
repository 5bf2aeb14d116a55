namespace Ixtalor.YamlEngine.Models.Yaml;

/// <summary>
/// Marks what runs a command or a plugin.
/// </summary>
public interface IExecutable
{
}
