/*
 * Supplies a fixed name and empty content as the connect config for system agents.
 */
using Agent.Common.Services;

namespace Agent.System.Services.Implementation;

public class ConnectConfigManager : IConnectConfigManager
{
    private const string Name = "System connect config";

    public string GetName()
    {
        return Name;
    }

    public string GetContent()
    {
        return string.Empty;
    }
}
