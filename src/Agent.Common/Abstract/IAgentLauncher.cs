using Agent.Common.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Agent.Common.Abstract;

/// <summary>
/// Starts a kind of agent.
/// </summary>
public interface IAgentLauncher
{
    /// <summary>
    /// Whether this kind of agent can run here.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Makes the host builder of this kind of agent.
    /// </summary>
    /// <param name="args">The command line args.</param>
    /// <param name="connectConfig">The path to the connect configuration file, if given.</param>
    AgentHostBuilder GetBuilder(string[] args, string? connectConfig = null);

    /// <summary>
    /// Runs the host until it stops.
    /// </summary>
    Task Start(IHost host, CancellationToken cancellationToken);
}
