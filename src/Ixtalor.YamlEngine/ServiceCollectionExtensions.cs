/*
 * Registers the YAML engine with dependency injection. The overload without a setup action passes
 * an empty one. The setup action fills a local options object, whose plugin settings are copied
 * into the plugin loader context. The same action is also registered with Configure for later
 * readers of the options. Registration happens before any options are resolved, so the copied
 * plugin settings come only from setupAction and not from other Configure calls.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixtalor.Plugins.Configuration;
using Ixtalor.ShellProvider.Services;
using Ixtalor.ShellProvider.Services.Implementation;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
	public static class ServiceCollectionExtensions
	{
		public static IServiceCollection AddYamlEngine (this IServiceCollection services, IConfiguration configuration) => AddYamlEngine(services, configuration, (_) => { });

		/// <summary>
		/// Registers the YAML engine: its options, the plugin loader context, the engine factory and,
		/// unless the host has its own, the default shell provider.
		/// </summary>
		public static IServiceCollection AddYamlEngine (this IServiceCollection services, IConfiguration configuration,
			Action<YamlEngineOptions> setupAction)
		{
			// The setup action runs twice: once here, so the plugin settings can be read now, and
			// again when the options system builds YamlEngineOptions for its consumers.
			var options = new YamlEngineOptions();
			setupAction(options);
			services.Configure(setupAction);

			services.AddPluginLoaderContext(configuration, x =>
			{
				x.Path = options.Plugins.Path;
				x.ReplacingAssemblies = options.Plugins.ReplacingAssemblies;
				x.Blacklist = options.Plugins.Blacklist;
				x.ConfigurePluginServices = options.Plugins.ConfigurePluginServices;
				x.ConfigureProxyPluginServices = options.Plugins.ConfigureProxyPluginServices;
			});

			// Only one factory instance is ever made per container. If the host registered
			// IShellProvider before this call, its own registration stays and DefaultShellProvider
			// is not added.
			services.TryAddSingleton<YamlEngineContextFactory>();
			services.TryAddTransient<IShellProvider, DefaultShellProvider>();

			return services;
		}
	}
}
