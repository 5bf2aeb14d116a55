/*
 * Builds and starts the host for a system agent. IsAvailable decides whether this launcher
 * applies. GetBuilder assembles host configuration, Consul, Serilog logging, HTTP header
 * forwarding and base services, then applies the system registrations from Configure. It returns
 * the builder with the plugin blacklist from AppConstants. Start checks the plugins directory
 * before running the built host.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Agent.Common.DependencyInjection;
using Agent.Common.Helpers;
using Agent.System.Configuration;
using AppConstants = Agent.System.Configuration.AppConstants;
using Agent.System.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Core.BasicDotNetMicroservice;
using Ixtalor.Core.BasicDotNetMicroservice.Enrichers.FromHttpContextHeader;
using Ixtalor.Core.BasicDotNetMicroservice.Extensions;
using Ixtalor.Core.BasicDotNetMicroservice.Helpers;
using Ixtalor.Core.HttpClientExtensions;
using Serilog;

namespace Agent.System.Services.Implementation;

public class SystemAgentLauncher : IAgentLauncher
{
    /// <summary>
    /// True when aspnet_consul_config.json exists, with the relative path resolved against the
    /// current working directory, or when CONSUL_CONFIG_FILE holds a non-blank value.
    /// </summary>
    public bool IsAvailable
        => File.Exists(AppConstants.ConsulConfigJsonFile)
           || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(AppConstants.ConsulConfigFileEnv));

    public AgentHostBuilder GetBuilder(string[] args, string connectConfig = null)
    {
        var builder = Host.CreateDefaultBuilder(args)
            .ConfigureHostConfiguration(configHost =>
            {
                // Variables such as ASPNETCORE_ENVIRONMENT enter host configuration with the
                // prefix removed; command-line arguments are added after them, so they win on
                // matching keys.
                configHost.AddEnvironmentVariables(prefix: "ASPNETCORE_");
                configHost.AddCommandLine(args);
            })
            .ConfigureCustomCertificates()
            .ConfigureConsul()
            .ConfigureLogging((hostContext, logging) =>
            {
                // Removes the default providers so that log output goes only through the Serilog
                // logger built below.
                logging.ClearProviders();

                var configuration = hostContext.Configuration;
                var environment = hostContext.HostingEnvironment;

                // Debug is the floor and Microsoft sources start at Information;
                // ReadFrom.Configuration comes last, so configured levels and sinks can change
                // these defaults.
                var loggerBuilder = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
                    .Enrich.FromLogContext()
                    .Enrich.FromHttpContextHeader("X-Trace-Event-Id", "XTraceEventId")
                    .Enrich.FromHttpContextHeader("X-Smon-Userspace-Id", "XSmonUserspaceId")
                    .ReadFrom.Configuration(configuration);

                loggerBuilder = loggerBuilder
                    .Enrich.WithProperty("Application", Assembly.GetEntryAssembly()?.GetName().Name)
                    .Enrich.WithProperty("Microservice",
                        Environment.GetEnvironmentVariable("ASPNETCORE_APPLICATION_NAME"))
                    .Enrich.WithProperty("AppVersion", MicroserviceInfo.GetEntryPointAssembleVersion())
                    .Enrich.WithProperty("AppEnvironment", environment.EnvironmentName)
                    .WriteTo.Console(
                        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss zzz} {Level:u3}] {Scope} {Message:lj}{NewLine}{Exception}");

                var logger = loggerBuilder.CreateLogger();

                // dispose: false leaves the Serilog logger undisposed when the logging provider is
                // disposed.
                logging.AddSerilog(logger, dispose: false);
            })
            .UseVersionApiPoint()
            .ConfigBasicHttpService((opts) =>
            {
                // Names the trace id, userspace id and language headers as forwarded headers for
                // the REST clients.
                var forwardHeaders = new RestHttpClientHeaderOptions();
                forwardHeaders.AddForwardedHeader("X-Trace-Event-Id");
                forwardHeaders.AddForwardedHeader("X-Smon-Userspace-Id");
                forwardHeaders.AddForwardedHeader("Accept-Language");

                opts.ConfigHeaders(forwardHeaders);
            })
            .ConfigureServices((context, services) =>
            {
                // AddHttpContextAccessor runs before Configure, and Configure's later
                // IHttpContextAccessor registration is the one resolved.
                services.AddHttpContextAccessor();
                services.AddOptions();
                services.AddDistributedMemoryCache();
                // Binds the whole configuration root onto AppConfiguration, which supplies BaseUri
                // to the HTTP services.
                services.Configure<AppConfiguration>(context.Configuration);
            })
            .Configure()
            .UseConsoleLifetime();

        return new AgentHostBuilder
        {
            HostBuilder = builder,
            PluginBlacklist = AppConstants.PluginBlacklist
        };
    }

    public async Task Start(IHost host, CancellationToken cancellationToken)
    {
        // Both checks run before the host starts, so a blank or unwritable plugins path ends Start
        // with an exception and the host never runs.
        var settings = host.Services.GetRequiredService<IOptions<Settings>>().Value;

        var path = settings.Plugins.CSharpPath;

        if (string.IsNullOrWhiteSpace(path))
        {
            throw new Exception("The plugins directory is not set and is not optional.");
        }

        if (!FileSystemAccessHelper.CheckIfDirectoryWritable(path))
        {
            throw new Exception($"Do not have write access to the plugins directory: '{path}'.");
        }

        // Runs until the host shuts down or the token is cancelled.
        await host.RunAsync(cancellationToken);
    }
}
