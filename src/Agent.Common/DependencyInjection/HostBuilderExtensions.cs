/*
 * Wires the agent's services onto the host builder. It binds Settings from configuration,
 * registers the task, connection, buffering and logging services with their hosted workers, and
 * configures the YAML engine with plugin options. Plugin containers get the host's logger factory
 * and an HTTP client; proxy plugin containers also get the host's DataBuffer singleton. HTTP and
 * gRPC handlers read AppOptions.IsInsecure when each handler is built, so it must be set before
 * the first client is created. The callback also sets process-wide state: Mapster profiles,
 * code-page encodings and the default thread culture.
 */
using Agent.Common.Buffering;
using Agent.Common.Configuration;
using Agent.Common.HttpServices;
using Agent.Common.HttpServices.Implementation;
using Agent.Common.Metrics;
using Agent.Common.Runners.Yaml;
using Agent.Common.Services;
using Agent.Common.Services.Implementation;
using Agent.Common.Services.Implementation.ConnectionManagers;
using Agent.Common.Services.Implementation.ConnectionManagers.Fake;
using Agent.Common.Services.Implementation.Hosted;
using Agent.Common.Services.Implementation.Logger;
using Mapster;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Cl.Models.StreamData.Grpc.Collector;
using Ixtalor.Plugins.Abstractions.Services;
using Ixtalor.Plugins.Configuration;
using Ixtalor.YamlEngine.Configuration;
using System.Reflection;
using System.Text;

namespace Agent.Common.DependencyInjection;

public static class HostBuilderExtensions
{
    /// <summary>
    /// Конфигурирует настройки вэб хоста
    /// </summary>
    public static IHostBuilder ConfigureServices(this AgentHostBuilder builder)
    {
        // This only queues the callback. It runs when the host is built, after configuration has
        // loaded.
        return builder.HostBuilder.ConfigureServices((hostContext, services) =>
        {
            var config = hostContext.Configuration;

            services.AddOptions();
            // Binds the whole configuration root, so Settings properties match top-level keys such
            // as BaseUri or Buffer.
            services.Configure<Settings>(config);
            services.AddConsoleMetrics(hostContext);
            services.AddConfiguredHttpClient();
            services.AddMemoryCache();

            // YamlRunner and the artifact sender are created anew per scope. The managers below
            // are singletons shared for the process lifetime.
            services.AddScoped<YamlRunner>();
            services.AddScoped<ITaskArtifactSender, TaskArtifactSender>();
            
            services.AddSingleton<ITaskExecutor, TaskExecutor>();
            services.AddSingleton<IAgentInfoManager, AgentInfoManager>();
            services.AddSingleton<IWorkConfigManager, WorkConfigManager>();
            services.AddSingleton<IWorkConfigToStartQueue, WorkConfigToStartQueue>();
            services.AddSingleton<IConnectionManagerRepository, ConnectionManagerRepository>();
            services.AddSingleton<IEventContext, EventContext>();
            // The two concrete connection managers are registered by class, not by interface, so
            // callers must resolve them by their type.
            services.AddSingleton<FakeConnectionManager>();
            services.AddSingleton<ConnectionManagerV1_1>();
            
            services.AddScoped<IMetricsDataCollectorApiHttpService, MetricsDataCollectorApiHttpService>();
            services.AddScoped<IStreamDataCollectorApiHttpService, StreamDataCollectorApiHttpService>();

            // Hosted services start in registration order. The buffer and log workers added here
            // therefore start before the two hosted services below.
            services.AddDataBuffer();
            services.AddLogBuffer();

            services.AddHostedService<BackgroundStartHostedService>();
            services.AddHostedService<WorkConfigToStartQueueHostedService>();

            // A separate, eager bind of the same configuration, since IOptions cannot be resolved
            // while services are still being registered. An empty configuration yields a default
            // Settings.
            var settings = config.Get<Settings>() ?? new Settings();
            
            var pluginOptions = new PluginOptions
            {
                Path = settings.Plugins.CSharpPath,
                Blacklist = builder.PluginBlacklist,
                ConfigurePluginServices = (appServiceProvider, pluginServices) =>
                {
                    // Plugin containers are separate from the app container. The logger factory is
                    // therefore resolved from the app provider and passed in as an instance.
                    pluginServices.AddSingleton(appServiceProvider.GetRequiredService<ILoggerFactory>());
                    pluginServices.AddConfiguredHttpClient();
                },
                ConfigureProxyPluginServices = (appServiceProvider, proxyServices) =>
                {
                    proxyServices.AddSingleton(appServiceProvider.GetRequiredService<ILoggerFactory>());
                    proxyServices.AddConfiguredHttpClient();
                    // Hands proxy plugins the app's AgentDataBuffer singleton, so their data goes
                    // into the same buffer as the agent's.
                    proxyServices.AddSingleton(appServiceProvider.GetRequiredService<DataBuffer>());
                }
            };
            
            services.AddYamlEngine(config, x =>
            {
                x.FileStorage = settings.FileStorage;
                x.Plugins = pluginOptions;
            });

            // Registers every IRegister profile in this assembly into Mapster's global config. The
            // mapper profiles take effect only through this call.
            TypeAdapterConfig.GlobalSettings.Scan(typeof(AppConstants).Assembly);
            // Makes legacy code-page encodings available to Encoding.GetEncoding, since .NET does
            // not include them by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Threads that have not set their own culture use the invariant culture, so number and
            // date formatting does not follow the host locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture =
                System.Globalization.CultureInfo.InvariantCulture;
        });
    }

    /// <summary>
    /// Регистрация буфера данных.
    /// </summary>
    /// <param name="services">DI-контейнер.</param>
    /// <returns>То же, что было в services (builder-style).</returns>
    private static IServiceCollection AddDataBuffer(this IServiceCollection services)
    {
        // The address is read from options when the client is created. BaseUri must be an absolute
        // URI, or the Uri constructor throws.
        services
            .AddGrpcClient<StreamDataCollectorService.StreamDataCollectorServiceClient>((sp, o) =>
            {
                var options = sp.GetRequiredService<IOptions<Settings>>().Value;
                o.Address = new Uri(options.BaseUri);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                    ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    : null
            });

        services.AddSingleton<MemoryBuffer>();
        services.AddSingleton<FileSystemBuffer>();
        services.AddSingleton<ChunkManager>();
        // DataBuffer resolves to AgentDataBuffer, the same instance given to proxy plugins.
        services.AddSingleton<DataBuffer, AgentDataBuffer>();
        services.AddHostedService<LoadBacklogHostedService>();
        services.AddHostedService<ChunkFlushHostedService>();

        return services;
    }
    
    /// <summary>
    /// Регистрация буфера логов
    /// </summary>
    /// <param name="services">DI-контейнер.</param>
    /// <returns>То же, что было в services (builder-style).</returns>
    private static IServiceCollection AddLogBuffer(this IServiceCollection services)
    {
        // Added as an extra ILoggerProvider next to any others, so log calls also reach
        // TaskLoggerProvider.
        services.AddSingleton<ILoggerProvider, TaskLoggerProvider>();
        services.AddSingleton<ILogBuffer, LogBuffer>();
        services.AddHostedService<LogHostedService>();
        return services;
    }
    
    /// <summary>
    /// Used by the app container and by both plugin containers, so all of them get the same
    /// certificate handling.
    /// </summary>
    private static IServiceCollection AddConfiguredHttpClient(this IServiceCollection services)
    {
        services.AddHttpClient(string.Empty)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = AppOptions.IsInsecure
                    ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    : null
            });
        
        return services;
    }
}
