namespace Ixtalor.Plugins.Abstractions.Services;

/// <summary>
/// Gives plugins the host's services they may use.
/// </summary>
public interface IProxyServiceProvider : IServiceProvider
{
}
