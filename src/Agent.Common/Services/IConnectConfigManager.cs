namespace Agent.Common.Services;

/// <summary>
/// Gives the connect configuration the agent registers with.
/// </summary>
public interface IConnectConfigManager
{
    string GetName();

    string GetContent();
}
