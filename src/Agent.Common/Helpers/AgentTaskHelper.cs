/*
 * Builds a failed task result with the ExecutionFailed status and the given message.
 */
using Ixtalor.Core.Models.Agents.Scheduler;

namespace Agent.Common.Helpers;

public static class AgentTaskHelper
{
    /// <summary>
    /// A failed task result.
    /// </summary>
    public static AgentTaskResult Error(string message)
    {
        return new AgentTaskResult
        {
            Status = AgentTaskExecutingStatuses.ExecutionFailed,
            Message = message
        };
    }
}
