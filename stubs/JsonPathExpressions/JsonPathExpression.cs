// Stand-in for the JsonPathExpressions package, which no registry serves: only what RenderableObject calls.
namespace JsonPathExpressions;

/// <summary>
/// A JSONPath expression.
/// </summary>
public class JsonPathExpression
{
    private static readonly string[] _multipleMarkers = ["..", "*", "?(", ":", ","];

    /// <summary>
    /// Whether the path selects at most one token: no wildcard, recursive descent, filter, slice or union.
    /// </summary>
    public bool IsStrict { get; }

    public JsonPathExpression(string path)
    {
        IsStrict = !_multipleMarkers.Any(marker => WithoutQuotedNames(path).Contains(marker));
    }

    private static string WithoutQuotedNames(string path)
        => System.Text.RegularExpressions.Regex.Replace(path, @"'[^']*'", "''");
}
