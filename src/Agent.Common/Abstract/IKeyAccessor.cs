namespace Agent.Common.Abstract;

/// <summary>
/// Gives the key the agent authenticates with.
/// </summary>
public interface IKeyAccessor
{
    /// <summary>
    /// Sent as the bearer token on every collector request.
    /// </summary>
    string Value { get; }
}
