/*
 * Contract for fetching the system coordinator key from the agents API.
 */
using System.Threading.Tasks;
using Ixtalor.Core.Models.Agents.Api.Coordinators;

namespace Agent.System.HttpServices;

public interface IAgentsApiHttpService
{
    Task<CoordinatorKeyViewModel> GetSystemCoordinatorKey();
}
