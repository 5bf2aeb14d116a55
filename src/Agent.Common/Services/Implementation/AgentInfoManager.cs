/*
 * Builds the agent's registration info from settings, the DNS host name and address, the plugins
 * that are not blacklisted, and the connect configuration.
 */
using System.Net;
using System.Net.Sockets;
using Agent.Common.Configuration;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Plugins.Services;
using Mapster;
using Microsoft.Extensions.Options;

namespace Agent.Common.Services.Implementation;

/// <inheritdoc />
public class AgentInfoManager : IAgentInfoManager
{
    private readonly Settings _settings;
    private readonly IPluginManager _pluginManager;
    private readonly IConnectConfigManager _connectConfigManager;

    public AgentInfoManager(IOptions<Settings> settings, IPluginManager pluginManager, IConnectConfigManager connectConfigManager)
    {
        _settings = settings.Value;
        _pluginManager = pluginManager;
        _connectConfigManager = connectConfigManager;
    }

    /// <inheritdoc />
    public string GetHostname() => Dns.GetHostName();

    /// <inheritdoc />
    public AgentInfo GetInfo()
    {
        // The host name is read once and used both as Hostname and to resolve the IP.
        var hostname = GetHostname();

        // Plugins marked as blacklisted are left out of the list sent to the scheduler.
        return new AgentInfo
        {
            Name = _settings.Agent.Name,
            Description = _settings.Agent.Description,
            Labels = _settings.Agent.Labels,
            SlotsCount = _settings.Agent.SlotsCount,
            Version = AppConstants.AgentVersion,
            Hostname = hostname,
            Ip = GetAddress(hostname),
            Plugins = _pluginManager.Plugins.Where(x => !x.Blacklisted).Adapt<List<SchedulerAgentPlugin>>(),
            ConnectConfigName = _connectConfigManager.GetName(),
            ConnectConfigContent = _connectConfigManager.GetContent()
        };
    }

    private static string GetAddress(string hostname)
    {
        var addresses = Dns.GetHostAddresses(hostname);

        return (addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))
                ?? addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)
                ?? IPAddress.Loopback).ToString();
    }
}
