/*
 * Drives AgentDataBuffer directly through a ChunkManager wired to the agent's own gRPC collector
 * client and key accessor, so chunks reach the server that the fixture started. An input splits
 * the written bytes on its separator and keeps only records that parse as JSON. It sends a chunk
 * when the chunk reaches its size or on ForceFlush. The test checks both triggers by reading the
 * records the server collected for the stream key.
 */
using System.Text;
using System.Text.Json;
using Agent.Common.Abstract;
using Agent.Common.Buffering;
using Agent.Common.Configuration;
using Ixtalor.Cl.Models.StreamData.Grpc.Collector;
using Ixtalor.Plugins.Abstractions.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Ixtalor.Agent.Tests;

[Collection(nameof(StandInServerFixture))]
public class BufferTests(StandInServerFixture fixture)
{
    /// <summary>
    /// A new temporary folder for each test class instance keeps the file system buffer from
    /// sharing files with the agent's buffer.
    /// </summary>
    private readonly IOptions<Settings> _settings = Options.Create(new Settings
    {
        Buffer = new BufferOptions { BufferPath = Directory.CreateTempSubdirectory("buffer").FullName }
    });

    private ChunkManager ChunkManager() => new(_settings, new MemoryBuffer(),
        new FileSystemBuffer(_settings, NullLogger<FileSystemBuffer>.Instance),
        fixture.Agent.Services.GetRequiredService<StreamDataCollectorService.StreamDataCollectorServiceClient>(),
        fixture.Agent.Services.GetRequiredService<IKeyAccessor>(), NullLogger<ChunkManager>.Instance);

    private List<string> Records(string streamKey) => fixture.Collected.Records
        .Select(x => JsonSerializer.SerializeToElement(x))
        .Where(x => x.GetProperty("streamKey").GetString() == streamKey)
        .Select(x => x.GetProperty("record").GetRawText())
        .ToList();

    [Fact]
    public async Task Chunk_IsSentAtItsSizeOrOnFlush_WithRecordsSplitOnTheSeparatorAndJsonChecked()
    {
        var buffer = new AgentDataBuffer(fixture.Agent.Services.GetRequiredService<ILoggerFactory>(),
            ChunkManager());
        using var input = buffer.InitInput(new BufferInputSettings("rules", "rules-stream", "memory", "json")
        {
            Separator = "\n"u8.ToArray(),
            ChunkSize = 20
        });

        // The second record is split across two writes, so the input must carry the partial bytes
        // over. Nothing is sent yet: {"a":1} and {"b":2} are 14 bytes, under the chunk size of 20.
        await input.Write(Encoding.UTF8.GetBytes("{\"a\":1}\n{\"b\""));
        await input.Write(Encoding.UTF8.GetBytes(":2}\nnot json\n{\"too\":\"long for a chunk\"}\n"));
        Assert.Empty(Records("rules-stream"));

        // The flush sends only the two JSON records; not json is dropped, and so is the 26-byte
        // record that exceeds the 20-byte chunk size.
        await input.ForceFlush();
        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], Records("rules-stream"));

        // Each record is 9 bytes, so together they pass 20 bytes and all three arrive without a
        // flush.
        await input.Write(Encoding.UTF8.GetBytes("{\"c\":333}\n{\"d\":444}\n{\"e\":555}\n"));
        Assert.Equal(["{\"a\":1}", "{\"b\":2}", "{\"c\":333}", "{\"d\":444}", "{\"e\":555}"], Records("rules-stream"));
        // A buffer type of disk is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => buffer.InitInput(new BufferInputSettings("bad", "bad", "disk", "json")));
    }
}
