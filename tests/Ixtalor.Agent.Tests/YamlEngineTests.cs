/*
 * Runs YAML scripts end to end through the engine's dependency-injection registration. Each test
 * builds a fresh context with CreateEngine, passes a script and two dictionaries to Process or
 * ProcessContinuously, and then checks stored values, artifacts, validation messages or files
 * written by the steps. The tests share no state: each makes its own temp directories or files.
 * Steps run real shell commands, so echo, tr, printf and sleep must be available.
 */
using Ixtalor.YamlEngine;
using Ixtalor.YamlEngine.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Ixtalor.Agent.Tests;

public class YamlEngineTests
{
    /// <summary>
    /// Builds a container with logging and an empty configuration, sets FileStorage to the given
    /// value, and resolves the factory to create a context. Only the artifact-path test passes a
    /// real storage directory.
    /// </summary>
    private static Ixtalor.YamlEngine.Services.IYamlEngineContext CreateEngine(string fileStorage = "")
    {
        var services = new ServiceCollection().AddLogging();
        services.AddYamlEngine(new ConfigurationBuilder().Build(), x => x.FileStorage = fileStorage);
        return services.BuildServiceProvider().GetRequiredService<YamlEngineContextFactory>().CreateContext();
    }

    [Fact]
    public async Task Script_RunsShellSteps_WithTemplatesOutputsAndStore()
    {
        // Job-level env adds WHO to the global GREETING. Step shout reads greet's output through
        // outputs.text, and store draws on step outputs, env, and $.level from the first
        // dictionary. The assertions expect shell output without echo's trailing newline.
        const string script = """
            env:
              GREETING: hello
            jobs:
              - name: first
                env:
                  WHO: world
                steps:
                  - name: greet
                    run: echo $GREETING $WHO
                    outputs:
                      text: "{{ _outputs.shell }}"
                  - name: shout
                    run: echo "{{ outputs.text }}" | tr a-z A-Z
                    outputs:
                      loud: "{{ _outputs.shell }}"
                store:
                  said: "{{ outputs.loud }}"
                  who: "{{ env.WHO }}"
                  level: $.level
                artifacts:
                  - name: report
                    type: logs
                    data: "{{ outputs.text }}!"
              - name: second
                steps:
                  - run: printf 42
                    store:
                      answer: "{{ _outputs.shell }}"
                artifacts:
                  - type: logs
                    data: "{{ names }}"
            """;

        var result = await CreateEngine().Process(script,
            new Dictionary<string, object> { ["level"] = 3, ["names"] = new[] { "ann", "bob" } },
            new Dictionary<string, object>());

        Assert.Equal("HELLO WORLD", result.StoredValues["said"]);
        Assert.Equal("world", result.StoredValues["who"]);
        // Compared through ToString because a $. path may return the input value itself, here the
        // int 3, rather than a string.
        Assert.Equal("3", result.StoredValues["level"]?.ToString());
        Assert.Equal("42", result.StoredValues["answer"]);
        // The second artifact templates the names array, so its data is JSON that JArray parses
        // back into the two names.
        Assert.Collection(result.Artifacts,
            x => Assert.Equal("hello world!", x.Data),
            x => Assert.Equal(["ann", "bob"], JArray.Parse(x.Data!.ToString()!).Values<string>()));
    }

    [Fact]
    public async Task JobsStoringOneKey_KeepTheLaterValue_AndZipTheirPathsApart()
    {
        // The storage path points to an artifacts subfolder that is not created here.
        var storage = Path.Combine(Directory.CreateTempSubdirectory("storage").FullName, "artifacts");
        var paths = Directory.CreateTempSubdirectory("paths").FullName;
        await File.WriteAllTextAsync(Path.Combine(paths, "report.txt"), "done");
        // Both jobs archive the same directory. The sleep makes the second job finish later, so
        // its who value is the one that should remain.
        var script = $$"""
            jobs:
              - steps:
                  - run: echo early
                store:
                  who: first
                artifacts:
                  - type: report
                    paths: [{{paths}}]
              - steps:
                  - run: sleep 1
                store:
                  who: second
                artifacts:
                  - type: report
                    paths: [{{paths}}]
            """;

        var result = await CreateEngine(storage).Process(script, new Dictionary<string, object>(),
            new Dictionary<string, object>());

        Assert.Equal("second", result.StoredValues["who"]);
        // Two distinct existing files show the two copies of report.txt were stored at separate
        // paths instead of overwriting each other.
        Assert.Equal(2, result.Artifacts.SelectMany(x => x.Files).Distinct().Count(File.Exists));
    }

    [Theory]
    [InlineData("", "Script is empty.")]
    [InlineData("jobs:\n  - steps:\n      - run: echo a\ncontinuous-jobs:\n  - steps:\n      - run: echo b", "cannot be defined together")]
    [InlineData("jobs:\n  - name: broken\n    steps:\n      - name: nothing", "Invalid step specification for job broken")]
    public async Task InvalidScript_RaisesYamlValidationException(string script, string message)
    {
        var exception = await Assert.ThrowsAsync<YamlValidationException>(() =>
            CreateEngine().Process(script, new Dictionary<string, object>(), new Dictionary<string, object>()));

        Assert.Contains(message, exception.Message);
    }

    [Fact]
    public async Task ContinuousJob_WithRunInitStep_RunsItsStepsForEachLine()
    {
        var file = Path.GetTempFileName();
        // With $$$, {{ outputs.shell }} stays a literal engine template and only {{{file}}} is
        // interpolated. Sleeps of 0.3, 0.2 and 0.1 seconds would finish in reverse order if the
        // lines ran in parallel, so the order 3, 2, 1 shows they run one after another.
        var script = $$$"""
            continuous-jobs:
              - name: lines
                init-step:
                  run: printf '3\n2\n1\n'
                steps:
                  - run: sleep 0.{{ outputs.shell }}; echo "{{ outputs.shell }}" >> {{{file}}}
            """;
        using var cancellation = new CancellationTokenSource();

        var run = CreateEngine().ProcessContinuously(script, new Dictionary<string, object>(),
            new Dictionary<string, object>(), cancellation.Token);
        // Polls up to 100 times at 50 ms, about 5 seconds, until three lines are written. The test
        // then cancels and awaits the run so the loop stops before the file is read.
        for (var i = 0; i < 100 && File.ReadAllLines(file).Length < 3; i++)
        {
            await Task.Delay(50);
        }
        cancellation.Cancel();
        await run;

        Assert.Equal(["3", "2", "1"], File.ReadAllLines(file).Take(3));
    }
}
