/*
 * Builds a new DefaultYamlEngine on each call, pulling its options, logger, plugin manager and
 * shell provider from the injected service provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Services;
using Ixtalor.ShellProvider.Services;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Services;
using Ixtalor.YamlEngine.Services.Implementation;

namespace Ixtalor.YamlEngine
{
	public class YamlEngineContextFactory
	{
		private readonly IServiceProvider _serviceProvider;
		public YamlEngineContextFactory (IServiceProvider serviceProvider)
		{
			_serviceProvider = serviceProvider;
		}

		/// <summary>
		/// No instance is cached, so every call yields a separate engine; GetRequiredService throws
		/// InvalidOperationException when any of the four services is not registered.
		/// </summary>
		public IYamlEngineContext CreateContext () =>
		   new DefaultYamlEngine(
			   _serviceProvider.GetRequiredService<IOptions<YamlEngineOptions>>(),
			   _serviceProvider.GetRequiredService<ILogger<DefaultYamlEngine>>(),
			   _serviceProvider.GetRequiredService<IPluginManager>(),
			   _serviceProvider.GetRequiredService<IShellProvider>()
			   );

	}
}
