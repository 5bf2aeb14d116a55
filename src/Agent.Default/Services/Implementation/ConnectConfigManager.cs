/*
 * Reads a connect configuration file once, at construction, and keeps its file name and text in
 * memory.
 */
namespace Agent.Default.Services.Implementation;

using Common.Services;

/// <inheritdoc cref="IConnectConfigManager"/>
public class ConnectConfigManager : IConnectConfigManager
{
    private readonly string _name;
    private readonly string _content;

    /// <inheritdoc />
    public ConnectConfigManager(string filePath)
    {
        _name = Path.GetFileName(filePath);

        // Throws if the file is missing, and later edits to the file are not picked up.
        _content = File.ReadAllText(filePath);
    }

    /// <inheritdoc />
    public string GetName()
    {
        return _name;
    }

    /// <inheritdoc />
    public string GetContent()
    {
        return _content;
    }
}
