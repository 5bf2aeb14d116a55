using Microsoft.Extensions.Configuration;
using Ixtalor.Plugins.Configuration;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Configuration;

namespace Microsoft.Extensions.DependencyInjection
{
	public static partial class ServiceCollectionExtensions
	{
		public static IServiceCollection AddYamlEngine (this IServiceCollection services, IConfiguration configuration) => AddYamlEngine(services, configuration, (_) => { });
	}
}
