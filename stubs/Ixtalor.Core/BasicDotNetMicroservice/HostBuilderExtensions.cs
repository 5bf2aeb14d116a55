// Stand-in for Ixtalor.Core.BasicDotNetMicroservice's host builder extensions. Consul is a server that
// can't be had here: its configuration is read from the key/value route of the stand-in server
// (stubs/Ixtalor.Server), which the consul config file points at. The certificate and version-route
// extensions are plain stand-ins that leave the builder as it is.
using System.Text;
using System.Text.Json;
using Ixtalor.Core.HttpClientExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixtalor.Core.BasicDotNetMicroservice.Extensions;

public static class HostBuilderExtensions
{
    private const string ConsulConfigFileEnv = "CONSUL_CONFIG_FILE";
    private const string ConsulConfigJsonFile = "aspnet_consul_config.json";

    /// <summary>
    /// Plain stand-in: the platform's own certificates are not installed here.
    /// </summary>
    public static IHostBuilder ConfigureCustomCertificates(this IHostBuilder builder) => builder;

    /// <summary>
    /// Plain stand-in: no version route is served.
    /// </summary>
    public static IHostBuilder UseVersionApiPoint(this IHostBuilder builder) => builder;

    /// <summary>
    /// Adds the JSON settings kept in Consul under the key the consul config file names
    /// (CONSUL_CONFIG_FILE, else aspnet_consul_config.json: <c>{"Address": "...", "Key": "..."}</c>).
    /// </summary>
    public static IHostBuilder ConfigureConsul(this IHostBuilder builder)
    {
        return builder.ConfigureAppConfiguration((_, config) =>
        {
            var path = Environment.GetEnvironmentVariable(ConsulConfigFileEnv);
            var consul = JsonSerializer.Deserialize<ConsulConfig>(
                File.ReadAllText(string.IsNullOrWhiteSpace(path) ? ConsulConfigJsonFile : path),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

            using var client = new HttpClient { BaseAddress = new Uri(consul.Address) };
            var settings = client.GetStringAsync($"v1/kv/{consul.Key}?raw").GetAwaiter().GetResult();
            config.AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(settings)));
        });
    }

    /// <summary>
    /// Registers the REST client options and the HttpClient the REST clients use.
    /// </summary>
    public static IHostBuilder ConfigBasicHttpService(this IHostBuilder builder, Action<RestHttpClientOptions> configure)
    {
        return builder.ConfigureServices(services =>
        {
            var options = new RestHttpClientOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddHttpClient();
            services.AddTransient(x => x.GetRequiredService<IHttpClientFactory>().CreateClient());
        });
    }

    private record ConsulConfig(string Address, string Key);
}
