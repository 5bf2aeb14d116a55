// Stand-in for BasicDotNetMicroservice's static authentication of incoming requests: the agent serves
// no requests here, so this plain stand-in leaves the builder as it is.
namespace Microsoft.Extensions.Hosting;

public static class StaticAuthenticationHostBuilderExtensions
{
    public static IHostBuilder ConfigureStaticAuthentication(this IHostBuilder builder) => builder;
}
