/*
 * Runs one-job scripts with an artifact through the fixture's RunTask and checks where the
 * artifact lands. An api send-to becomes an HTTP request that the server records, while system
 * logs and metrics go to the server's stream collectors under the holder's stream key. Each test
 * posts a task, waits for its result event and inspects the last item the server collected. This
 * relies on xUnit running the tests of one collection one at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixtalor.Core.Models.Agents.Scheduler;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class ArtifactTests(StandInServerFixture fixture)
{
    /// <summary>
    /// type, sendTo and data are inserted into the YAML verbatim, so callers pass YAML flow
    /// mappings, quoted strings or JSONPath text already formatted.
    /// </summary>
    private static string Script(string type, string sendTo, string data) => $"""
        jobs:
          - steps:
              - run: echo ok
            artifacts:
              - name: result
                type: {type}
                send-to: {sendTo}
                data: {data}
        """;

    /// <summary>
    /// Holder parameters carrying stream.key, the stream key that the system send-to of logs and
    /// metrics looks for; the theory below leaves them out to get the 'Stream key is not defined.'
    /// failure.
    /// </summary>
    private static readonly JsonObject _stream = new() { ["stream"] = new JsonObject { ["key"] = "stream-1" } };

    [Fact]
    public async Task ApiArtifact_IsSentAsTheRequestItDescribes()
    {
        var result = await fixture.RunTask(new
        {
            script = Script("report",
                "{api: {uri: '" + fixture.BaseUri + "sink/reports', method: PUT, headers: {X-Report: daily}, query-params: {page: 2}}}",
                "'{\"total\": 5}'")
        });

        Assert.Equal(AgentTaskExecutingStatuses.Completed, result.Status);
        // Serializing the recorded request to a JsonNode lets the test read it by the property
        // names the server's JSON uses, whatever the record type is.
        var request = JsonSerializer.SerializeToNode(fixture.Collected.Requests.Last())!;
        Assert.Equal("PUT", request["method"]!.GetValue<string>());
        Assert.Equal("?page=2", request["query"]!.GetValue<string>());
        Assert.Equal("daily", request["headers"]!["X-Report"]!.GetValue<string>());
        Assert.Equal("{\"total\": 5}", request["body"]!.GetValue<string>());
    }

    [Fact]
    public async Task LogsArtifact_ReachesTheStreamCollector_UnderTheHoldersStreamKey()
    {
        var result = await fixture.RunTask(new
        {
            script = Script("logs", "system", "'disk is full'"),
            holderParameters = _stream,
            userspaceId = 12
        });

        Assert.Equal(AgentTaskExecutingStatuses.Completed, result.Status);
        var logs = JsonSerializer.SerializeToNode(fixture.Collected.Logs.Last())!;
        Assert.Equal("stream-1", logs["streamKey"]!.GetValue<string>());
        Assert.Equal("12", logs["userspace"]!.GetValue<string>());
        Assert.Equal("disk is full", logs["logs"]!.GetValue<string>());
    }

    [Fact]
    public async Task MetricsArtifact_ReachesTheMetricsCollector_AsSeries()
    {
        var result = await fixture.RunTask(new
        {
            script = Script("metrics", "system", "$.lines"),
            holderParameters = _stream,
            variables = new[]
            {
                new { name = "lines", value = new JsonArray("# TYPE up gauge", "up{job=\"node\",zone=\"a\"} 1 1700000000000") }
            }
        });

        Assert.Equal(AgentTaskExecutingStatuses.Completed, result.Status);
        var series = JsonSerializer.SerializeToNode(fixture.Collected.Metrics.Last())!["series"]![0]!;
        Assert.Equal("up", series["labels"]!["__name__"]!.GetValue<string>());
        Assert.Equal("a", series["labels"]!["zone"]!.GetValue<string>());
        Assert.Equal(1700000000000, series["samples"]![0]!["Timestamp"]!.GetValue<long>());
    }

    /// <summary>
    /// logs without holder parameters fail on the missing stream key; traces is not handled by the
    /// system send-to, and the task message carries the default NotSupportedException text.
    /// </summary>
    [Theory]
    [InlineData("logs", "Stream key is not defined.")]
    [InlineData("traces", "Specified method is not supported.")]
    public async Task SystemArtifact_WithoutStreamKeyOrOfUnknownType_FailsTheTask(string type, string message)
    {
        var result = await fixture.RunTask(new { script = Script(type, "system", "'x'") });

        Assert.Equal(AgentTaskExecutingStatuses.ExecutionFailed, result.Status);
        Assert.Equal(message, result.Message);
    }
}
