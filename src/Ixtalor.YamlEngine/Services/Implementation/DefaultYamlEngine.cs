/*
 * Parses a YAML script into jobs and runs them, each step calling a plugin through the plugin
 * manager, a shell command through the shell provider, or both. Variables pass down from script to
 * job to step through shallow merges, and each step's outputs are added to "outputs" for the steps
 * after it. Process runs one-shot jobs side by side, then gathers their Store values into a shared
 * dictionary and zips artifact directories into file storage. ProcessContinuously instead runs
 * continuous jobs: each result streamed by the init step runs the job's steps again on deep-cloned
 * copies. Before/after events fire around every job and step, and an optional async hook runs
 * before each plugin.
 */
using Force.DeepCloner;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixtalor.Plugins.Models;
using Ixtalor.Plugins.Services;
using Ixtalor.ShellProvider.Helpers;
using Ixtalor.ShellProvider.Models;
using Ixtalor.ShellProvider.Services;
using Ixtalor.YamlEngine.Configuration;
using Ixtalor.YamlEngine.Exceptions;
using Ixtalor.YamlEngine.Extensions;
using Ixtalor.YamlEngine.Helpers;
using Ixtalor.YamlEngine.Infrastructure.Yaml;
using Ixtalor.YamlEngine.Models;
using Ixtalor.YamlEngine.Models.Yaml;
using Ixtalor.YamlEngine.Models.Yaml.Abstract;
using Ixtalor.YamlEngine.Services.Abstract;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Ixtalor.YamlEngine.Models.YamlEventArgs;

namespace Ixtalor.YamlEngine.Services.Implementation
{
    public class DefaultYamlEngine : IYamlEngineContext, IYamlEngine
    {
        /// <summary>
        /// Shared deserializer: YAML keys are hyphenated (so "continuous-jobs" binds to
        /// ContinuousJobs), unknown keys are ignored, and object nodes go through
        /// ValidatingNodeDeserializer in place of the default object deserializer. Its errors
        /// surface as YamlDotNet exceptions, which ParseScript rewraps.
        /// </summary>
        private static readonly IDeserializer _deserializer = new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .WithNamingConvention(HyphenatedNamingConvention.Instance)
            .WithAttemptingUnquotedStringTypeDeserialization()
            .WithNodeDeserializer<ValidatingNodeDeserializer>(inner => new ValidatingNodeDeserializer(inner),
                s => s.InsteadOf<YamlDotNet.Serialization.NodeDeserializers.ObjectNodeDeserializer>())
            .WithTypeConverter(new SendSettingsConverter())
            .Build();

        private readonly ILogger<DefaultYamlEngine> _logger;
        private readonly IPluginManager _pluginManager;
        private readonly IShellProvider _shellProvider;

        /// <summary>
        /// Directory where Zip writes artifact archives; Zip creates it if it does not exist.
        /// </summary>
        private readonly string _fileStoragePath;

        /// <summary>
        /// One hook at most; null means no hook. RunStep and RunInitStep await it before looking up
        /// each plugin, so a failing hook fails that step.
        /// </summary>
        private Func<BeforePluginRunArgs, Task> _onBeforePluginRun;

        /// <summary>
        /// RunJob, RunContinuousJob and RunStep raise these directly from job tasks, so handlers
        /// may be called while several jobs are in progress.
        /// </summary>
        public event EventHandler<BeforeJobRunArgs> OnBeforeJobRun;
        public event EventHandler<AfterJobRunArgs> OnAfterJobRun;
        public event EventHandler<BeforeStepRunArgs> OnBeforeStepRun;
        public event EventHandler<AfterStepRunArgs> OnAfterStepRun;

        public DefaultYamlEngine(
            IOptions<YamlEngineOptions> options,
            ILogger<DefaultYamlEngine> logger,
            IPluginManager pluginManager,
            IShellProvider shellProvider)
        {
            _logger = logger;
            _pluginManager = pluginManager;
            _shellProvider = shellProvider;

            _fileStoragePath = options.Value.FileStorage;
        }

        /// <summary>
        /// Replaces any hook registered earlier instead of adding to it.
        /// </summary>
        public void OnBeforePluginRun(Func<BeforePluginRunArgs, Task> handler)
        {
            _onBeforePluginRun = handler;
        }

        /// <summary>
        /// Reads only the script's jobs, not its continuous jobs. If any job fails, the await below
        /// rethrows and no result is built, although the other jobs still run to the end.
        /// </summary>
        public async Task<YamlResult> Process(string script,
            IDictionary<string, object> variables,
            IReadOnlyDictionary<string, object> systemParams,
            CancellationToken cancellationToken = default)
        {
            YamlActions actions = ParseScript(script);

            // Empty "env" and "outputs" maps come first so templates that name them resolve.
            // systemParams and then variables override them per key: systemParams {a:1} with
            // variables {a:2} gives a=2.
            Dictionary<string, object> mergedVars = MergeVariables(
                new Dictionary<string, object>()
                {
                    { "env", new Dictionary<string, object>() },
                    { "outputs", new Dictionary<string, object>() },
                },
                systemParams,
                variables);

            // Rendering happens before Jobs, Settings.Shell and Env are read below, so those reads
            // see the rendered values.
            actions.Render(mergedVars, Array.Empty<string>());

            IEnumerable<YamlJob> jobs = actions.Jobs;

            // Script-level shell with a platform default; RunJob and RunStep can each override it
            // in turn.
            string shell = actions.Settings.Shell ?? OperatingSystemHelper.GetDefaultShell();

            IDictionary<string, string> envVars = actions.Env;

            List<Task> tasks = new List<Task>();

            // Filled by job continuations that may run at the same time, hence the concurrent
            // dictionary.
            ConcurrentDictionary<string, object> storedValues = new ConcurrentDictionary<string, object>();

            foreach (YamlJob job in jobs)
            {
                // Each job starts without waiting for the one before, and all jobs share the same
                // mergedVars and envVars instances. If the token is cancelled before a
                // continuation runs, that continuation is cancelled and its Store values are
                // skipped.
                Task task = RunJob(job, shell, new YamlVariables(envVars, mergedVars, systemParams), cancellationToken)
                    .ContinueWith(x =>
                    {
                        // Throwing here faults the continuation, so the job's failure reaches
                        // Task.WhenAll; GetBaseException unwraps the AggregateException back to
                        // the original error.
                        if (x.IsCanceled)
                        {
                            throw new TaskCanceledException();
                        }
                        else if (x.Exception != null)
                        {
                            throw x.Exception.GetBaseException();
                        }
                        else
                        {
                            // Reached only after a job succeeds. Step Store maps merge in step
                            // order, then the job's Store overrides them: step1 {x:1}, step2
                            // {x:2}, job {x:3} gives x=3.
                            Dictionary<string, object> stepStoreValues = new Dictionary<string, object>();
                            foreach (YamlStep step in job.Steps)
                            {
                                stepStoreValues = MergeVariables(stepStoreValues, step.Store);
                            }

                            stepStoreValues = MergeVariables(stepStoreValues, job.Store);

                            foreach (KeyValuePair<string, object> outputVar in stepStoreValues)
                            {
                                // Across jobs, the continuation that runs last wins on a shared
                                // key.
                                storedValues.AddOrUpdate(outputVar.Key, outputVar.Value, (key, value) => outputVar.Value);
                            }
                        }
                    }, cancellationToken);
                tasks.Add(task);
            }

            // An awaited WhenAll rethrows only the first of its failures.
            await Task.WhenAll(tasks);

            YamlResult yamlResult = new YamlResult
            {
                StoredValues = storedValues,
            };

            // Runs only after every job has succeeded. Each job's artifacts are zipped and
            // appended to the result in job order.
            foreach (YamlJob job in jobs)
            {
                List<YamlArtifact> processedArtifacts = job.Artifacts
                    .Select(ProcessArtifact)
                    .ToList();

                // Builds a new ExtraList from the existing entries plus this job's entries.
                yamlResult.Artifacts = new ExtraList<YamlArtifact>(
                    [
                        .. yamlResult.Artifacts,
                        .. processedArtifacts,
                    ]);
            }

            return yamlResult;
        }

        /// <summary>
        /// The whole run, including parsing and rendering, is inside the lambda, so each time
        /// RetryHelper.Start calls it the script is processed again. The second callback only logs
        /// the errors it is given.
        /// </summary>
        public Task ProcessContinuously(string script,
            IDictionary<string, object> variables,
            IReadOnlyDictionary<string, object> systemParams,
            CancellationToken cancellationToken = default)
        {
            return RetryHelper.Start(
                () => ProcessContinuouslyInternal(script, variables, systemParams, cancellationToken),
                (ex) => _logger.LogError(ex, "Error while executing script continuously."));
        }

        /// <summary>
        /// Deserializes, then checks the script and numbers its jobs and steps. Each rejection,
        /// whether bad YAML, an empty script, 'jobs' mixed with 'continuous-jobs', or a step with
        /// neither run nor plugin, is raised as a YamlValidationException.
        /// </summary>
        public YamlActions ParseScript(string script)
        {
            YamlActions result;

            try
            {
                result = _deserializer.Deserialize<YamlActions>(script);
            }
            catch (YamlDotNet.Core.YamlException yd)
            {
                // Puts the inner exception's message on a second line so the detail behind the
                // YamlDotNet error is kept.
                throw new YamlValidationException(yd.InnerException == null ? yd.Message
                    : yd.Message + "\n" + yd.InnerException.Message);
            }

            // Deserializing an empty document gives null instead of throwing.
            if (result == null)
            {
                throw new YamlValidationException("Script is empty.");
            }

            // A script is either one-shot or continuous: Process reads only Jobs and the
            // continuous path reads only ContinuousJobs.
            if (result.ContinuousJobs.Any() && result.Jobs.Any())
            {
                throw new YamlValidationException("'jobs' cannot be defined together with 'continuous-jobs'");
            }

            // Zero-based positions in script order, and step numbering restarts for each job: the
            // second job gets Index 1 and its first step gets Index 0.
            foreach ((YamlJob x, int i) in result.Jobs.Select((x, i) => (x, i)))
            {
                x.Index = i;
                foreach ((YamlStep s, int j) in x.Steps.Select((x, i) => (x, i)))
                {
                    s.Index = j;
                }
            }

            foreach ((YamlContinuousJob x, int i) in result.ContinuousJobs.Select((x, i) => (x, i)))
            {
                x.Index = i;

                foreach ((YamlStep s, int j) in x.Steps.Select((x, j) => (x, j)))
                {
                    s.Index = j;
                }
            }

            // A step needs run, plugin or both; with both, RunStep runs the plugin first and then
            // the shell command. A missing Steps list is also rejected.
            foreach (YamlJob yamlJob in result.Jobs)
            {
                if (yamlJob.Steps == null || yamlJob.Steps.Any(x => string.IsNullOrWhiteSpace(x.Run)
                    && string.IsNullOrWhiteSpace(x.Plugin)))
                {
                    throw new YamlValidationException("Invalid step specification for job " + yamlJob.Name);
                }
            }

            foreach (YamlContinuousJob yamlJob in result.ContinuousJobs)
            {
                // The init step may be absent, but when present it needs run or plugin like any
                // step.
                if (yamlJob.InitStep != null
                    && string.IsNullOrWhiteSpace(yamlJob.InitStep.Run)
                    && string.IsNullOrWhiteSpace(yamlJob.InitStep.Plugin))
                {
                    throw new YamlValidationException("Invalid specification for initial step in continuous job "
                        + yamlJob.Name);
                }

                if (yamlJob.Steps == null || yamlJob.Steps.Any(x => string.IsNullOrWhiteSpace(x.Run)
                    && string.IsNullOrWhiteSpace(x.Plugin)))
                {
                    throw new YamlValidationException("Invalid step specification for job " + yamlJob.Name);
                }
            }

            // Keeps the raw text on the parsed result.
            result.SetOriginalScript(script);

            return result;
        }

        /// <summary>
        /// Sets up variables as Process does, but runs ContinuousJobs and collects failures, so all
        /// of them are reported together once every job has ended.
        /// </summary>
        private async Task ProcessContinuouslyInternal(string script,
            IDictionary<string, object> variables,
            IReadOnlyDictionary<string, object> systemParams,
            CancellationToken cancellationToken = default)
        {
            YamlActions actions = ParseScript(script);

            Dictionary<string, object> mergedVars = MergeVariables(
                new Dictionary<string, object>()
                {
                    { "env", new Dictionary<string, object>() },
                    { "outputs", new Dictionary<string, object>() },
                },
                systemParams,
                variables);

            actions.Render(mergedVars, Array.Empty<string>());

            IEnumerable<YamlContinuousJob> jobs = actions.ContinuousJobs;

            string shell = actions.Settings.Shell ?? OperatingSystemHelper.GetDefaultShell();

            IDictionary<string, string> envVars = actions.Env;

            List<Task> tasks = new List<Task>();
            ConcurrentBag<Exception> exceptions = new ConcurrentBag<Exception>();

            foreach (YamlContinuousJob job in jobs)
            {
                Task task = RunContinuousJob(job, shell, new YamlVariables(envVars, mergedVars, systemParams), cancellationToken)
                    .ContinueWith(x =>
                    {
                        // Cancellation is rethrown, so WhenAll ends cancelled instead of adding to
                        // the failure bag.
                        if (x.IsCanceled)
                        {
                            throw new TaskCanceledException();
                        }
                        else if (x.Exception != null)
                        {
                            // Recording the error instead of throwing leaves the continuation
                            // successful, so WhenAll waits for every job and the bag holds each
                            // failure.
                            Exception exception = x.Exception.GetBaseException();
                            exceptions.Add(exception);
                        }
                    }, cancellationToken);

                tasks.Add(task);
            }

            await Task.WhenAll(tasks);

            if (exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }

        /// <summary>
        /// Runs a job's steps one after another, handing each step the earlier steps' outputs under
        /// "outputs". On failure it raises the after-event with Fail and the message, logs, and
        /// rethrows to Process.
        /// </summary>
        private async Task RunJob(YamlJob job, string shell,
            YamlVariables vars,
            CancellationToken cancellationToken)
        {
            using IDisposable scope = _logger.BeginScope("Job {JobName}", job.Name);

            _logger.LogDebug("Job {JobName} was started.", job.Name);

            OnBeforeJobRun?.Invoke(this, new BeforeJobRunArgs(job.Name));

            try
            {
                // Templates are rendered against the inputs before Settings.Shell and Env are read
                // below.
                job.Render(vars.Inputs, nameof(YamlJob.Env));

                string jobShell = job.Settings.Shell ?? shell;

                // Job env overrides inherited env per key: script {A:1,B:2} with job {B:3} gives
                // {A:1,B:3}.
                Dictionary<string, string> jobEnvVars = MergeVariables(vars.Env, job.Env);

                // Replaces the "env" entry so templates see the job's effective environment.
                Dictionary<string, object> jobVars = MergeVariables(vars.Inputs,
                    new Dictionary<string, object>()
                    {
                        { "env", jobEnvVars },
                    });

                Dictionary<string, object> jobOutputs = new Dictionary<string, object>();

                foreach (var step in job.Steps)
                {
                    await RunStep(job, step, jobShell,
                        new YamlVariables(jobEnvVars, jobVars, vars.System),
                        cancellationToken);

                    // Step outputs build up, a later step overriding an earlier one on the same
                    // key: step1 {a:1} then step2 {b:2} gives {a:1,b:2}. The merge is shallow, so
                    // the whole "outputs" map in jobVars is replaced each time.
                    jobOutputs = MergeVariables(jobOutputs, step.Outputs);

                    jobVars = MergeVariables(jobVars,
                        new Dictionary<string, object>()
                        {
                            { "outputs", jobOutputs },
                        });
                }

                // Called after the loop, so the variables it gets carry every step's outputs.
                job.Postrender(jobVars);

                OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Success, null));

                _logger.LogDebug("Job {JobName} was completed.", job.Name);
            }
            catch (Exception ex)
            {
                OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Fail, ex.Message));

                _logger.LogError("Job {JobName} failed.", job.Name);

                throw;
            }
        }

        /// <summary>
        /// Unlike RunJob, this renders nothing at job level and only awaits RunInitStep. The job
        /// counts as finished when the init step's plugin run or shell process returns.
        /// </summary>
        private async Task RunContinuousJob(YamlContinuousJob job, string shell,
            YamlVariables vars,
            CancellationToken cancellationToken)
        {
            using IDisposable scope = _logger.BeginScope("Job {JobName}", job.Name);

            _logger.LogDebug("Continuous job {JobName} was started.", job.Name);

            OnBeforeJobRun?.Invoke(this, new BeforeJobRunArgs(job.Name));

            try
            {
                string jobShell = job.Settings.Shell ?? shell;

                Dictionary<string, string> jobEnvVars = MergeVariables(vars.Env, job.Env);

                Dictionary<string, object> jobVars = MergeVariables(vars.Inputs,
                    new Dictionary<string, object>()
                    {
                        { "env", jobEnvVars },
                    });

                await RunInitStep(job, jobShell,
                    new YamlVariables(jobEnvVars, jobVars, vars.System),
                    cancellationToken);

                OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Success, null));

                _logger.LogDebug("Continuous job {JobName} was completed.", job.Name);
            }
            catch (Exception ex)
            {
                OnAfterJobRun?.Invoke(this, new AfterJobRunArgs(job.Name, RunResultTypes.Fail, ex.Message));

                _logger.LogError("Continuous job {JobName} failed.", job.Name);

                throw;
            }
        }

        /// <summary>
        /// The init step produces a series of results, from plugin callbacks or shell output. Each
        /// result is merged into the step's outputs and then runs fresh copies of the job's steps.
        /// Outputs build up across results for as long as the init step runs.
        /// </summary>
        private async Task RunInitStep(
            YamlContinuousJob job,
            string shell,
            YamlVariables vars,
            CancellationToken cancellationToken)
        {
            YamlStep initStep = job.InitStep;

            // Prerender uses the inputs alone; Render below gets them with the step's env and an
            // empty "_outputs" map.
            initStep.Prerender(vars.Inputs);

            string stepShell = initStep.Settings.Shell ?? shell;

            Dictionary<string, string> stepEnvVars = MergeVariables(vars.Env, initStep.Env);

            // "_outputs" starts empty; each plugin callback sets both "_outputs" and "outputs" to
            // the built-up outputs.
            Dictionary<string, object> stepVars = MergeVariables(vars.Inputs,
                new Dictionary<string, object>()
                {
                    { "env", stepEnvVars },
                    { "_outputs", new Dictionary<string, object>() },
                });

            Dictionary<string, object> stepOutputs = new Dictionary<string, object>();

            initStep.Render(stepVars);

            // System params have the lowest priority, then With, then WithSecured: a key in both
            // With and WithSecured takes the secured value.
            Dictionary<string, object> stepTaskVars = MergeVariables(vars.System, initStep.With, initStep.WithSecured);
            List<string> stepSecuredVars = initStep.WithSecured.Keys.ToList();

            if (initStep.Plugin != null)
            {
                if (_onBeforePluginRun != null)
                {
                    await _onBeforePluginRun(new BeforePluginRunArgs(initStep.Plugin));
                }

                PluginInfo plugin = _pluginManager.GetPluginByCommand(initStep.Plugin);

                // The plugin manager calls this once per result. stepOutputs and stepVars are
                // captured, so values from one call remain in the next unless overridden.
                Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback = async (pluginResult) =>
                {
                    // Taken before Postrender; the finally block restores it, so whatever
                    // Postrender changes on the init step does not carry over into the next call.
                    YamlStep copy = initStep.DeepClone();
                    try
                    {
                        stepOutputs = MergeVariables(stepOutputs, pluginResult);
                        stepVars = MergeVariables(stepVars,
                            new Dictionary<string, object>()
                            {
                                { "_outputs", stepOutputs },
                                { "outputs", stepOutputs },
                            });

                        initStep.Postrender(stepVars);

                        // Steps are cloned on every call so the Prerender, Render and Postrender
                        // done by RunStep leave the job's template steps unchanged for later
                        // calls.
                        foreach (var step in job.Steps.DeepClone())
                        {
                            await RunStep(job, step, stepShell,
                                new YamlVariables(stepEnvVars, stepVars, vars.System),
                            cancellationToken);

                            stepOutputs = MergeVariables(stepOutputs, step.Outputs);

                            stepVars = MergeVariables(stepVars,
                                new Dictionary<string, object>()
                                {
                                    { "_outputs", stepOutputs },
                                    { "outputs", stepOutputs },
                                });
                        }

                        // Keeps only keys declared in the init step's Outputs and fills them from
                        // the built-up outputs: Outputs {n:_, y:_} with outputs {n:5, z:1} gives
                        // {n:5, y:_}.
                        return IntersectVariables(initStep.Outputs, stepOutputs);
                    }
                    finally
                    {
                        initStep = copy;
                    }
                };

                await _pluginManager.RunPlugin(plugin, stepTaskVars, stepSecuredVars, callback, cancellationToken);
            }

            if (initStep.Run != null)
            {
                // An async lambda assigned to Action<ShellResult> is async void, so the provider
                // does not await it; this semaphore makes callbacks handle one result at a time.
                SemaphoreSlim callbackLock = new SemaphoreSlim(1, 1);
                Action<ShellResult> callback = async (ShellResult shellResult) =>
                {
                    await callbackLock.WaitAsync();
                    try
                    {
                        // A non-empty Error fails only this result, which the catch below logs;
                        // later results are still handled.
                        if (!string.IsNullOrEmpty(shellResult.Error))
                        {
                            throw new ShellException(shellResult.Error);
                        }

                        YamlStep copy = initStep.DeepClone();

                        // Each result's output replaces the previous one under "shell", while
                        // outputs from the steps keep building up.
                        stepOutputs = MergeVariables(stepOutputs,
                            new Dictionary<string, object>()
                            {
                                { "shell", shellResult.Output },
                            });

                        stepVars = MergeVariables(stepVars,
                            new Dictionary<string, object>()
                            {
                                { "outputs", stepOutputs },
                            });

                        // Cloned per result for the same reason as in the plugin callback.
                        foreach (var step in job.Steps.DeepClone())
                        {
                            await RunStep(job, step, stepShell,
                                new YamlVariables(stepEnvVars, stepVars, vars.System),
                                cancellationToken);

                            stepOutputs = MergeVariables(stepOutputs, step.Outputs);

                            stepVars = MergeVariables(stepVars,
                                new Dictionary<string, object>()
                                {
                                    { "outputs", stepOutputs },
                                });
                        }

                        // Postrenders the job, not the init step, with this result's variables.
                        job.Postrender(stepVars);

                        initStep = copy;
                    }
                    catch (Exception ex)
                    {
                        // the callback is async void: what it throws would end the process
                        _logger.LogError(ex, "Continuous job {JobName} failed on an output line.", job.Name);
                    }
                    finally
                    {
                        callbackLock.Release();
                    }
                };

                await _shellProvider.ProcessWithCallback(stepShell, initStep.Run ?? string.Empty, stepEnvVars, callback, cancellationToken);
            }
        }

        /// <summary>
        /// Prerenders and renders the step, runs its plugin and then its shell command, and
        /// postrenders with the outputs under "_outputs". Callers then read step.Outputs. A plugin
        /// result named "shell" is overwritten when the step also runs a command.
        /// </summary>
        private async Task RunStep(
            Job job,
            YamlStep step,
            string shell,
            YamlVariables vars,
            CancellationToken cancellationToken)
        {
            using IDisposable scope = _logger.BeginScope("Step {StepName}", step.Name);

            _logger.LogDebug("Step {StepName} was started.", step.Name);

            OnBeforeStepRun?.Invoke(this, new BeforeStepRunArgs(job.Name, step.Name));

            try
            {
                step.Prerender(vars.Inputs);

                string stepShell = step.Settings.Shell ?? shell;

                Dictionary<string, string> stepEnvVars = MergeVariables(vars.Env, step.Env);

                Dictionary<string, object> stepVars = MergeVariables(vars.Inputs,
                    new Dictionary<string, object>()
                    {
                        { "env", stepEnvVars },
                        { "_outputs", new Dictionary<string, object>() },
                    });

                Dictionary<string, object> stepOutputs = new Dictionary<string, object>();

                step.Render(stepVars);

                // Secured values win over plain With values on the same key; system params rank
                // below both.
                Dictionary<string, object> withVars = MergeVariables(step.With, step.WithSecured);
                Dictionary<string, object> stepTaskVars = MergeVariables(vars.System, withVars);
                List<string> securedVars = step.WithSecured.Keys.ToList();

                if (step.Plugin != null)
                {
                    if (_onBeforePluginRun != null)
                    {
                        await _onBeforePluginRun(new BeforePluginRunArgs(step.Plugin));
                    }

                    PluginInfo plugin = _pluginManager.GetPluginByCommand(step.Plugin);

                    using (_logger.BeginScope("Plugin {PluginCommand}", plugin.PluginTask.Command))
                    {
                        // Logs withVars, not stepTaskVars, so system params never reach this log,
                        // and secured values show as "***".
                        LogPluginInput(plugin, withVars, securedVars);

                        IDictionary<string, object> pluginResult = await _pluginManager.RunPlugin(plugin, stepTaskVars, securedVars, cancellationToken);

                        LogPluginOutput(plugin, pluginResult);

                        stepOutputs = MergeVariables(stepOutputs, pluginResult);
                    }
                }

                if (step.Run != null)
                {
                    // Any text in Error fails the step, even if Output was also produced.
                    ShellResult shellResult = await _shellProvider.Process(stepShell, step.Run ?? string.Empty, stepEnvVars, cancellationToken);
                    if (!string.IsNullOrEmpty(shellResult.Error))
                    {
                        throw new ShellException(shellResult.Error);
                    }

                    stepOutputs = MergeVariables(stepOutputs,
                        new Dictionary<string, object>()
                        {
                            { "shell", shellResult.Output },
                        });
                }

                // The step's own outputs go under "_outputs"; "outputs" still holds what earlier
                // steps produced, passed in through the inputs.
                stepVars = MergeVariables(stepVars,
                    new Dictionary<string, object>()
                    {
                        { "_outputs", stepOutputs },
                    });

                // The step.Outputs this produces are what RunJob and RunInitStep merge into the
                // job's outputs.
                step.Postrender(stepVars);

                LogStepOutput(step, step.Outputs);

                OnAfterStepRun?.Invoke(this, new AfterStepRunArgs(job.Name, step.Name, RunResultTypes.Success, null));

                _logger.LogDebug("Step {StepName} was completed.", step.Name);
            }
            catch (Exception ex)
            {
                OnAfterStepRun?.Invoke(this, new AfterStepRunArgs(job.Name, step.Name, RunResultTypes.Fail, ex.Message));

                _logger.LogError(ex, "Step {StepName} failed.", step.Name);

                throw;
            }
        }

        /// <summary>
        /// Shallow merge: keys from source come first (on repeats, the first is kept), then each
        /// destination in order overrides per key, and nested maps are replaced whole. Example:
        /// {a:1,b:2} with {b:3} then {c:4} gives {a:1,b:3,c:4}. A null argument makes foreach
        /// throw.
        /// </summary>
        private static Dictionary<string, T> MergeVariables<T>(IEnumerable<KeyValuePair<string, T>> source,
            params IEnumerable<KeyValuePair<string, T>>[] destinations)
        {
            Dictionary<string, T> result = new Dictionary<string, T>();

            foreach (KeyValuePair<string, T> sourceVar in source)
            {
                result.TryAdd(sourceVar.Key, sourceVar.Value);
            }

            foreach (IEnumerable<KeyValuePair<string, T>> destination in destinations)
            {
                foreach (KeyValuePair<string, T> destVar in destination)
                {
                    if (result.ContainsKey(destVar.Key))
                    {
                        result[destVar.Key] = destVar.Value;
                    }
                    else
                    {
                        result.TryAdd(destVar.Key, destVar.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Like MergeVariables, but destinations may only update keys already in source; new keys
        /// are dropped. {a:1,b:2} with {b:5,c:9} gives {a:1,b:5}.
        /// </summary>
        private static Dictionary<string, T> IntersectVariables<T>(IEnumerable<KeyValuePair<string, T>> source,
            params IEnumerable<KeyValuePair<string, T>>[] destinations)
        {
            Dictionary<string, T> result = new Dictionary<string, T>();

            foreach (KeyValuePair<string, T> sourceVar in source)
            {
                result.TryAdd(sourceVar.Key, sourceVar.Value);
            }

            foreach (IEnumerable<KeyValuePair<string, T>> destination in destinations)
            {
                foreach (KeyValuePair<string, T> destVar in destination)
                {
                    if (result.ContainsKey(destVar.Key))
                    {
                        result[destVar.Key] = destVar.Value;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Modifies the given artifact and returns it: the archive path is added to Files, and
        /// existing Files entries are left as they are.
        /// </summary>
        private YamlArtifact ProcessArtifact(YamlArtifact artifact)
        {
            if (artifact.Paths.Any())
            {
                string zippedArtifactPath = Zip(artifact.Paths);

                artifact.Files = new ExtraList<string>([.. artifact.Files, zippedArtifactPath]);
            }

            return artifact;
        }

        /// <summary>
        /// Directory.GetFiles without a search option takes only top-level files, so subdirectories
        /// are not included. Each entry is named by file name alone, without its directory part.
        /// </summary>
        private string Zip(IEnumerable<string> paths)
        {
            List<string> filesToZip = new List<string>();

            foreach (string dirPath in paths)
            {
                string[] filePaths = Directory.GetFiles(dirPath);
                filesToZip.AddRange(filePaths);
            }

            // The timestamp is accurate only to the second; the GUID keeps names apart for
            // archives made in the same second.
            string zippedFilePath = Path.Combine(_fileStoragePath, $"task_artifact_{DateTimeOffset.Now:yyyy_MM_dd_HH_mm_ss}_{Guid.NewGuid():N}.zip");
            // GetFullPath resolves a relative FileStorage against the current directory before the
            // directory is created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zippedFilePath))!);

            using ZipArchive archive = ZipFile.Open(zippedFilePath, ZipArchiveMode.Create);
            foreach (string filePath in filesToZip)
            {
                archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
            }

            return zippedFilePath;
        }

        private void LogPluginInput(PluginInfo plugin, IDictionary<string, object> vars, IEnumerable<string> securedVars)
        {
            // A value is masked when its key is in securedVars; the key itself is still logged.
            Dictionary<string, object> input = vars.ToDictionary(x => x.Key, x => securedVars.Contains(x.Key) ? (object)"***" : x.Value);

            _logger.LogDebug("Plugin {PluginCommand} was launched with the following variables: {Vars}",
                plugin.PluginTask.Command,
                JsonConvert.SerializeObject(input, LibConstants.JsonSerializerSettings));
        }

        private void LogPluginOutput(PluginInfo plugin, IDictionary<string, object> outputs)
        {
            _logger.LogDebug("Plugin {PluginCommand} was completed with the following outputs: {Vars}",
                plugin.PluginTask.Command,
                JsonConvert.SerializeObject(outputs, LibConstants.JsonSerializerSettings));
        }

        private void LogStepOutput(YamlStep step, IDictionary<string, object> outputs)
        {
            _logger.LogDebug("Step {StepName} was completed with the following outputs: {Vars}",
                step.Name,
                JsonConvert.SerializeObject(outputs, LibConstants.JsonSerializerSettings));
        }
    }
}
