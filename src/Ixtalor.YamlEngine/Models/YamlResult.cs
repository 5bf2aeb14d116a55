/*
 * Result holder that pairs named stored values with the artifacts to send. Both start empty.
 */
using Ixtalor.YamlEngine.Models.Yaml;

namespace Ixtalor.YamlEngine.Models;

public class YamlResult
{
    public IDictionary<string, object?> StoredValues { get; set; } = new Dictionary<string, object?>();
    
    public IEnumerable<YamlArtifact> Artifacts { get; set; } = Array.Empty<YamlArtifact>();
}
