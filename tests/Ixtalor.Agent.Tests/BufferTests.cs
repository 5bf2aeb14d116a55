using System.Text;
using System.Text.Json;
using Agent.Common.Abstract;
using Agent.Common.Buffering;
using Agent.Common.Configuration;
using Agent.Common.Services.Implementation;
using Ixtalor.Cl.Models.StreamData.Grpc.Collector;
using Ixtalor.Core.Models.Agents.Scheduler.AgentConfigs;
using Ixtalor.Plugins.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class BufferTests(StandInServerFixture fixture)
{
    private readonly IOptions<Settings> _settings = Options.Create(new Settings
    {
        Buffer = new BufferOptions { BufferPath = Directory.CreateTempSubdirectory("buffer").FullName },
        WorkConfigs = new WorkConfigs { Path = Directory.CreateTempSubdirectory("configs").FullName }
    });

    private ChunkManager ChunkManager(FileSystemBuffer fileSystemBuffer) => new(_settings, new MemoryBuffer(), fileSystemBuffer,
        fixture.Agent.Services.GetRequiredService<StreamDataCollectorService.StreamDataCollectorServiceClient>(),
        fixture.Agent.Services.GetRequiredService<IKeyAccessor>(), NullLogger<ChunkManager>.Instance);

    private FileSystemBuffer FileSystemBuffer() => new(_settings, NullLogger<FileSystemBuffer>.Instance);

    private List<string> Records(string streamKey) => fixture.Collected.Records
        .Select(x => JsonSerializer.SerializeToElement(x))
        .Where(x => x.GetProperty("streamKey").GetString() == streamKey)
        .Select(x => x.GetProperty("record").GetRawText())
        .ToList();

    [Fact]
    public async Task Chunk_IsSentAtItsSizeOrOnFlush_WithRecordsSplitOnTheSeparatorAndJsonChecked()
    {
        var buffer = new AgentDataBuffer(fixture.Agent.Services.GetRequiredService<ILoggerFactory>(),
            ChunkManager(FileSystemBuffer()));
        using var input = buffer.InitInput(new BufferInputSettings("rules", "rules-stream", "memory", "json")
        {
            Separator = "\n"u8.ToArray(),
            ChunkSize = 20
        });

        await input.Write(Encoding.UTF8.GetBytes("{\"a\":1}\n{\"b\""));
        await input.Write(Encoding.UTF8.GetBytes(":2}\nnot json\n{\"too\":\"long for a chunk\"}\n"));
        Assert.Empty(Records("rules-stream"));

        await input.ForceFlush();
        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], Records("rules-stream"));

        await input.Write(Encoding.UTF8.GetBytes("{\"c\":333}\n{\"d\":444}\n{\"e\":555}\n"));
        Assert.Equal(["{\"a\":1}", "{\"b\":2}", "{\"c\":333}", "{\"d\":444}", "{\"e\":555}"], Records("rules-stream"));
        Assert.Throws<NotSupportedException>(() => buffer.InitInput(new BufferInputSettings("bad", "bad", "disk", "json")));
    }

    [Fact]
    public async Task ChunkFilesLeftByAnEarlierRun_AreReadBackAndSent_ThenDeleted()
    {
        var chunk = new BufferChunk { Records = ["{\"left\":1}"u8.ToArray()] };
        FileSystemBuffer().Add("backlog-stream", chunk);
        Assert.True(File.Exists(chunk.FilePath));

        var restarted = FileSystemBuffer();
        Assert.Equal(1, restarted.LoadBacklog());
        Assert.True(restarted.HasBacklog);
        await ChunkManager(restarted).SendPending();

        Assert.Equal(["{\"left\":1}"], Records("backlog-stream"));
        Assert.False(restarted.HasBacklog);
        Assert.False(File.Exists(chunk.FilePath));
    }

    [Fact]
    public async Task WorkConfigs_ReplaceTheSavedSet_AndAreReadBackAtStart()
    {
        var queue = new WorkConfigToStartQueue();
        var manager = new WorkConfigManager(_settings, queue, NullLogger<WorkConfigManager>.Instance);

        manager.Update([new WorkConfigInfo { Id = 1, Script = "one" }, new WorkConfigInfo { Id = 2, Script = "two" }]);
        manager.Update([new WorkConfigInfo { Id = 2, Script = "two" }]);
        manager.StartSaved();

        Assert.Equal(["2.json"], Directory.GetFiles(_settings.Value.WorkConfigs.Path).Select(Path.GetFileName));
        Assert.Equal(2, (await queue.Dequeue(CancellationToken.None)).Count);
        Assert.Equal([2L], (await queue.Dequeue(CancellationToken.None)).Select(x => x.Id));
        Assert.Equal("two", Assert.Single(await queue.Dequeue(CancellationToken.None)).Script);
    }
}
