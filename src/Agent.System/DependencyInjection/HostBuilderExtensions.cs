/*
 * Registers the system agent's services on a host builder, after the launcher's own service setup.
 * Every consumer of IHttpContextAccessor gets one shared context with no real request, whose
 * X-Smon-Userspace-Id header carries the system userspace id -1. The coordinator key accessor,
 * connect config manager and variable repository are singletons.
 */
using System;
using System.Text;
using Agent.Common.Abstract;
using Agent.System.Configuration;
using Agent.System.HttpServices;
using Agent.System.HttpServices.Implementation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Ixtalor.ShellProvider.Services;
using Agent.System.Services.Implementation;
using Agent.Common.Services;

namespace Agent.System.DependencyInjection;

public static class HostBuilderExtensions
{
    public static IHostBuilder Configure(this IHostBuilder builder)
    {
        Console.OutputEncoding = Encoding.UTF8;

        builder.ConfigureStaticAuthentication();

        builder.ConfigureServices(services =>
        {
            // Built once here and shared for the host's lifetime; since no request exists, this
            // header is the only source of the userspace id, "-1" from SystemUserspaceId.
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Headers.Append(
                "X-Smon-Userspace-Id",
                AppConstants.SystemUserspaceId.ToString());

            // Added after the launcher's AddHttpContextAccessor call, so this later registration
            // is the one the container resolves.
            services.AddSingleton<IHttpContextAccessor>(
                _ => new HttpContextAccessor
                {
                    HttpContext = httpContext
                });
            services.AddScoped<IAgentsApiHttpService, AgentsApiHttpService>();
            services.AddScoped<IAgentSchedulerApiHttpService, AgentSchedulerApiHttpService>();
            services.AddSingleton<IKeyAccessor, SystemCoordinatorKeyAccessor>();
            services.AddTransient<IShellProvider, ShellProvider>();
            services.AddSingleton<IConnectConfigManager, ConnectConfigManager>();
            services.AddSingleton<SystemVariableRepositoryBase, SystemVariableRepository>();
        });


        return builder;
    }
}
