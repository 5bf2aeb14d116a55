/*
 * Fetches the system coordinator key once, when the singleton is first resolved, and serves it
 * from Value for the rest of the process. It creates a temporary scope because
 * IAgentsApiHttpService is registered as scoped. It waits for the call synchronously inside the
 * constructor.
 */
using Agent.Common.Abstract;
using Agent.Common.Helpers;
using Agent.System.HttpServices;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.System.Services.Implementation;

public class SystemCoordinatorKeyAccessor : IKeyAccessor
{
    private readonly string _systemCoordinatorKey;

    public string Value => _systemCoordinatorKey;

    public SystemCoordinatorKeyAccessor(IServiceScopeFactory serviceScopeFactory)
    {
        using var serviceScope = serviceScopeFactory.CreateScope();

        var agentsApiService = serviceScope.ServiceProvider.GetRequiredService<IAgentsApiHttpService>();

        var viewModel = AsyncHelper.RunSync(agentsApiService.GetSystemCoordinatorKey);

        _systemCoordinatorKey = viewModel.Key;
    }
}
