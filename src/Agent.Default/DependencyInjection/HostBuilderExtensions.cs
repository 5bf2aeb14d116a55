namespace Agent.Default.DependencyInjection;

using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Ixtalor.ShellProvider.Helpers;
using Serilog;

public static class HostBuilderExtensions
{
    /// <summary>
    /// Configures the app configurations sources for the specified <paramref name="builder" />.
    /// </summary>
    /// <param name="builder">The <see cref="IHostBuilder" /> to configure.</param>
    /// <param name="args">The command line args.</param>
    /// <param name="connectConfigPathAccessor">The called function with the path to the connect configuration file.</param>
    /// <param name="connectConfigPath">The path to the connect configuration file</param>
    /// <returns>The same instance of the <paramref name="builder" /> for chaining.</returns>
    public static IHostBuilder ConfigureAppConfiguration(
        this IHostBuilder builder,
        string[] args,
        Action<string>? connectConfigPathAccessor = null,
        string? connectConfigPath = null)
    {
        return builder
            .ConfigureAppConfiguration((hostContext, configBuilder) =>
            {
                // The default builder's sources are removed, so only the sources added below
                // apply.
                configBuilder.Sources.Clear();

                var env = hostContext.HostingEnvironment;

                var environmentName = env.EnvironmentName;

                // Files are resolved next to the executable, not the working directory; the
                // content root is used only when the process path is unknown.
                var binPath = Path.GetDirectoryName(System.Environment.ProcessPath) ?? env.ContentRootPath;

                var fullConnectConfigPath = GetConfigPath(binPath, connectConfigPath);

                var configFileName = OperatingSystemHelper.GetCurrentOS() switch
                {
                    PlatformID.Win32NT => AppConstants.AppsettingsWindowsFile,
                    PlatformID.Unix => AppConstants.AppsettingsLinuxFile,
                    _ => throw new PlatformNotSupportedException("Operation system is not supported.")
                };

                // Later sources override earlier ones: OS file, then connect file, then
                // environment file, then environment variables, then command line. The connect
                // file is required, so a missing one fails startup.
                configBuilder
                    .SetBasePath(binPath)
                    .AddIniFile(configFileName, optional: true, reloadOnChange: true)
                    .AddIniFile(fullConnectConfigPath, optional: false, reloadOnChange: true)
                    .AddIniFile($"appsettings.{environmentName}.ini", optional: true)
                    .AddEnvironmentVariables()
                    .AddCommandLine(args);

                // Receives the path exactly as GetConfigPath returned it, so an explicit relative
                // path is passed on unchanged.
                connectConfigPathAccessor?.Invoke(fullConnectConfigPath);
            });
    }

    /// <summary>
    /// Configures the log configurations sources for the specified <paramref name="builder" />.
    /// </summary>
    /// <param name="builder">The <see cref="IHostBuilder" /> to configure.</param>
    /// <returns>The same instance of the <paramref name="builder" /> for chaining.</returns>
    public static IHostBuilder ConfigureLogging(this IHostBuilder builder)
    {
        return builder.ConfigureLogging((hostContext, logging) =>
        {
            logging.ClearProviders();

            var configuration = hostContext.Configuration;

            // Serilog settings come from the configuration built above. The {Scope} in the
            // template prints the logger scopes opened by callers.
            var logger = new Serilog.LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss zzz} {Level:u3}] {Scope} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            logging.AddSerilog(logger);
        });
    }

    /// <summary>
    /// Gets a path to the connect configuration file.
    /// </summary>
    /// <param name="dir">The directory to look for the connect configuration file in.</param>
    /// <param name="configPath">The explicitly given path to the connect configuration file.</param>
    /// <returns>The path to the connect configuration file.</returns>
    private static string GetConfigPath(string dir, string? configPath)
    {
        // Lookup order: explicit path, then the default file, then the older file name. If neither
        // exists, the default path is returned so the required source fails naming that file.
        if (!string.IsNullOrWhiteSpace(configPath))
        {
            return configPath;
        }

        var commonConfigPath = Path.Combine(dir, AppConstants.DefaultAppsettingsFile);

        if (File.Exists(commonConfigPath))
        {
            return commonConfigPath;
        }

        var legacyConfigPath = Path.Combine(dir, AppConstants.AppsettingsFile);

        if (File.Exists(legacyConfigPath))
        {
            return legacyConfigPath;
        }

        return commonConfigPath;
    }
}
