/*
 * Picks the connection manager that matches the version reported by the scheduler API. The
 * parameterless Get asks the API for its version through a scoped HTTP service, parses it and
 * hands it to Get(Version). Get(Version) rejects versions up to 1.0.0, returns the container's
 * ConnectionManagerV1_1 for any other 1.x version, and rejects every other version. Fake returns
 * the fake manager from the container.
 */
using Agent.Common.Abstract;
using Agent.Common.Exceptions;
using Agent.Common.Services.Implementation.ConnectionManagers;
using Agent.Common.Services.Implementation.ConnectionManagers.Fake;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Common.Services.Implementation
{
    /// <inheritdoc/>
    public class ConnectionManagerRepository : IConnectionManagerRepository
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Creates instance of <see cref="ConnectionManagerRepository"/>.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        public ConnectionManagerRepository(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<ConnectionManager> Get()
        {
            var version = await GetVersion();
            return Get(version);
        }

        public ConnectionManager Get(Version version)
        {
            // Build is -1 when the version string has only two parts, so "1.0" still counts as not
            // above 1.0.0.
            var (major, minor, build) = (version.Major, version.Minor, version.Build);

            // если версия API не выше 1.0.0 - предыдущая несовместимая версия, выходим
            if (!((major > 1) || (minor > 0) || (build > 0)))
                throw new SchedulerException("Scheduler API is deprecated. Please, use agent client < " + Configuration.AppConstants.AgentVersion + ".");

            // если версия API 1.x.x, создаем ConnectionManagerV1_1
            if (major == 1)
            {
                return _serviceProvider.GetRequiredService<ConnectionManagerV1_1>();
            }

            throw new SchedulerException("Scheduler API version is not supported. Please, update agent client.");
        }

        public ConnectionManager Fake => _serviceProvider.GetRequiredService<FakeConnectionManager>();

        private async Task<Version> GetVersion()
        {
            // The HTTP service is resolved from a new scope that is disposed once the call
            // returns.
            using var scope = _serviceProvider.CreateScope();
            var apiService = scope.ServiceProvider.GetRequiredService<IAgentSchedulerApiHttpService>();
            var response = await apiService.GetVersion();

            // Version.Parse throws on a null or malformed version string, so Get() fails before
            // any manager is chosen.
            return Version.Parse(response.Version);
        }
    }
}
