/*
 * Fixed values for the system agent: userspace id -1, Consul config file and variable names, and
 * plugins to exclude.
 */
namespace Agent.System.Configuration;

public static class AppConstants
{
    public const long SystemUserspaceId = -1;
    public const string ConsulConfigFileEnv = "CONSUL_CONFIG_FILE";
    public const string ConsulConfigJsonFile = "aspnet_consul_config.json";
    public static readonly string[] PluginBlacklist = { "nodeInfoLocal", "winInfoLocal" };
}
