/*
 * Shared constants and defaults for the agent. Several Defaults values seed the configuration
 * classes in Settings: the slot count, the connection timeout and retry count, the buffer limits
 * and the C# plugin path. SerializerOptions is the fallback used when a task's global storage is
 * deserialized. The Scheduler and Logging names use nameof, so each string equals its own
 * identifier.
 */
using System.Reflection;
using System.Text.Json;

namespace Agent.Common.Configuration;

public static class AppConstants
{
    public const string EnvironmentEnv = "ASPNETCORE_ENVIRONMENT";
    public const string DefaultAppsettingsFile = "monitoring-agent.conf";
    /// <summary>
    /// имя конфигурационного файла
    /// </summary>
    public const string AppsettingsFile = "ixtalor-agent.conf";
    public const string AppsettingsWindowsFile = "appsettings.Windows.ini";
    public const string AppsettingsLinuxFile = "appsettings.Linux.ini";
    /// <summary>
    /// Read once at type initialization. It is null when there is no entry assembly or the assembly
    /// carries no version.
    /// </summary>
    public static readonly string AgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

    public static class Defaults
    {
        public const int AgentSlotsCount = 2;
        public const int ConnectionTimeout = 30; // sec
        public const int ConnectionRetryCount = 12;
        /// <summary>
        /// A single reused instance, so JSON property names bind regardless of case.
        /// </summary>
        public static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Resolved against the working directory once, when Defaults is initialized, not on each
        /// use. It is the default for Plugins.CSharpPath.
        /// </summary>
        public static readonly string DllPluginsPath = Path.Combine(
            Directory.GetCurrentDirectory(),
            "plugins");

        /// <summary>
        /// 128 MiB, which is 134,217,728 bytes, stored as int and widened to long in BufferOptions.
        /// BacklogMemoryLimit below is 5 MiB, or 5,242,880 bytes.
        /// </summary>
        public static readonly int BufferTotalLimitSize = 128 * 1024 * 1024;
        public static readonly int BacklogMemoryLimit = 5 * 1024 * 1024;

        public static class Linux
        {
            public const string LinuxDllPluginsPath = "/var/lib/ixtalor-agent/plugins/csharp";
        }
        
        public static class Win
        {
            public const string WinDllPluginsPath = "C:\\ProgramData\\IxtalorAgent\\plugins\\csharp";
        }
    }

    public static class Artifacts
    {
        public static class Types
        {
            public const string Logs = "logs";
            public const string Metrics = "metrics";
        }
    }

    public static class Collector
    {
        public const string UserspaceHeader = "X-Smon-Userspace-Id";
    }

    public static class ExitCodes
    {
        public const int SUCCESS = 0;
        public const int GENERAL_ERROR = 1;
    }

    public static class Logging
    {
        public const string TaskEventId = nameof(TaskEventId);
    }

    /// <summary>
    /// Константы для общения с шедуллером
    /// </summary>
    public static class Scheduler
    {
        public const string HubRoute = "api/pl/hubs/scheduler";
        /// <summary>
        /// Because nameof keeps each value equal to its identifier, renaming a constant also
        /// changes its string value.
        /// </summary>
        public const string DoTask = nameof(DoTask);
        public const string CancelTask = nameof(CancelTask);
        public const string UpdateWorkConfigs = nameof(UpdateWorkConfigs);
        public const string HandleTaskResult = nameof(HandleTaskResult);
        public const string Register = nameof(Register);
        public const string ReceiveLogs = nameof(ReceiveLogs);
        public const string LoadPlugin = nameof(LoadPlugin);
    }
}
