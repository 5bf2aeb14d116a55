/*
 * Runs a task's YAML script through a fresh YAML engine context on each call, passing the task's
 * variables and its system variables. Process awaits one run and maps the engine result to a
 * result event and artifacts with Mapster; ProcessContinuously returns the engine's continuous run
 * as it is. Each context is wired to the shared plugin hook and logs the start and end of each job
 * and step.
 */
using Agent.Common.Abstract;
using Agent.Common.Events;
using Agent.Common.Models.AgentTaskArtifacts;
using Agent.Common.Services;
using Ixtalor.Core.Models.Agents.Scheduler;
using Ixtalor.Core.Models.Agents.Scheduler.AgentTaskEvents;
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Services;
using Mapster;
using Microsoft.Extensions.Logging;

namespace Agent.Common.Runners.Yaml;

/// <summary>
/// Runs YAML (task exchange) scripts through the YAML engine.
/// </summary>
public class YamlRunner : IRunner
{
    private readonly YamlEngineContextFactory _engineFactory;
    private readonly SystemVariableRepositoryBase _systemVariableRepository;
    private readonly IEventContext _eventContext;
    private readonly ILogger<YamlRunner> _logger;

    public YamlRunner(
        YamlEngineContextFactory engineFactory,
        SystemVariableRepositoryBase systemVariableRepository,
        IEventContext eventContext,
        ILogger<YamlRunner> logger)
    {
        _engineFactory = engineFactory;
        _systemVariableRepository = systemVariableRepository;
        _eventContext = eventContext;
        _logger = logger;
    }

    public async Task<RunnerResult> Process(AgentTaskEvent taskEvent, CancellationToken cancellationToken)
    {
        // A new context per call means the handlers attached in CreateEngine belong to this run
        // only.
        var engine = CreateEngine();
        var result = await engine.Process(
            taskEvent.TaskInfo.Script,
            GetVariables(taskEvent),
            _systemVariableRepository.GetSystemVars(taskEvent),
            cancellationToken);

        // Adapt maps the engine result to AgentTaskResult and to artifacts by matching property
        // names.
        return new RunnerResult
        {
            Event = new AgentTaskResultEvent(taskEvent, result.Adapt<AgentTaskResult>()),
            Artifacts = result.Artifacts.Adapt<List<AgentTaskArtifact>>()
        };
    }

    public Task ProcessContinuously(AgentTaskEvent taskEvent, CancellationToken cancellationToken)
    {
        return CreateEngine().ProcessContinuously(
            taskEvent.TaskInfo.Script,
            GetVariables(taskEvent),
            _systemVariableRepository.GetSystemVars(taskEvent),
            cancellationToken);
    }

    private IYamlEngineContext CreateEngine()
    {
        var engine = _engineFactory.CreateContext();

        // The hook is read when each context is created; a context made while the hook is null
        // never calls it.
        if (_eventContext.OnBeforePluginRun != null)
        {
            // Engine arguments are converted to the agent's argument type before the hook is
            // called.
            engine.OnBeforePluginRun(args => _eventContext.OnBeforePluginRun(args.Adapt<BeforeAgentPluginRunArgs>()));
        }

        engine.OnBeforeJobRun += (_, args) => _logger.LogInformation("Job {JobName} was started.", args.JobName);
        // The log template is chosen by whether Message is null, so the message text appears only
        // when there is one.
        engine.OnAfterJobRun += (_, args) => _logger.LogInformation(
            args.Message == null ? "Job {JobName} ended: {Result}." : "Job {JobName} ended: {Result}. {Message}",
            args.JobName, args.Result, args.Message);
        engine.OnBeforeStepRun += (_, args) => _logger.LogInformation("Step {StepName} of job {JobName} was started.",
            args.StepName, args.JobName);
        engine.OnAfterStepRun += (_, args) => _logger.LogInformation(
            args.Message == null ? "Step {StepName} of job {JobName} ended: {Result}." : "Step {StepName} of job {JobName} ended: {Result}. {Message}",
            args.StepName, args.JobName, args.Result, args.Message);

        return engine;
    }

    /// <summary>
    /// ToDictionary throws on duplicate variable names; null values are passed through as null.
    /// </summary>
    private static Dictionary<string, object> GetVariables(AgentTaskEvent taskEvent)
        => taskEvent.TaskInfo.Variables.ToDictionary(x => x.Name, x => (object)x.Value!);
}
