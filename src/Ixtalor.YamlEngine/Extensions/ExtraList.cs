namespace Ixtalor.YamlEngine.Extensions;

/// <summary>
/// A list made from an enumerable.
/// </summary>
public class ExtraList<T> : List<T>
{
    public ExtraList(IEnumerable<T> items) : base(items)
    {
    }
}
