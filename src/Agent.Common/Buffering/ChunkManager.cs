/*
 * Keeps one open chunk per buffer input, keyed by input name, and pushes closed chunks to the
 * stream collector over gRPC. A caller gets the open chunk from GetCurrentChunk, adds records,
 * then calls Handle, which closes the chunk once it reaches the input's chunk size; Flush closes
 * every open chunk that has records, whatever its size. Closing copies the records into a new
 * chunk, puts that chunk into the memory or filesystem buffer, marks the old chunk flushed and
 * drops it from the open set, then sends. All sending goes through SendPending, which one
 * semaphore serializes.
 */
using System.Collections.Concurrent;
using Agent.Common.Abstract;
using Agent.Common.Configuration;
using Google.Protobuf;
using Grpc.Core;
using Ixtalor.Cl.Models.StreamData.Grpc.Collector;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Agent.Common.Buffering;

/// <summary>
/// Holds each input's current chunk and sends the closed ones to the stream collector.
/// </summary>
public class ChunkManager
{
    /// <summary>
    /// Open chunks by input name; an entry is removed when its chunk is closed, so the next
    /// GetCurrentChunk for that input makes a new chunk.
    /// </summary>
    private readonly ConcurrentDictionary<string, BufferChunk> _currentChunks = new();
    /// <summary>
    /// Lets only one SendPending run at a time, so a chunk that one send removes is not sent again
    /// by a concurrent send.
    /// </summary>
    private readonly SemaphoreSlim _sendSemaphore = new(1, 1);
    private readonly BufferOptions _options;
    private readonly MemoryBuffer _memoryBuffer;
    private readonly FileSystemBuffer _fileSystemBuffer;
    private readonly StreamDataCollectorService.StreamDataCollectorServiceClient _collectorClient;
    private readonly IKeyAccessor _keyAccessor;
    private readonly ILogger<ChunkManager> _logger;

    public ChunkManager(
        IOptions<Settings> settings,
        MemoryBuffer memoryBuffer,
        FileSystemBuffer fileSystemBuffer,
        StreamDataCollectorService.StreamDataCollectorServiceClient collectorClient,
        IKeyAccessor keyAccessor,
        ILogger<ChunkManager> logger)
    {
        _options = settings.Value.Buffer;
        _memoryBuffer = memoryBuffer;
        _fileSystemBuffer = fileSystemBuffer;
        _collectorClient = collectorClient;
        _keyAccessor = keyAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Gets the input's current chunk; past Buffer:MaxChunksInMemory chunks held, the input is flushed first.
    /// </summary>
    public async Task<BufferChunk> GetCurrentChunk(BufferInputSettings settings, Func<Task> forceFlush,
        CancellationToken cancellationToken = default)
    {
        if (_currentChunks.TryGetValue(settings.Name, out var chunk))
        {
            return chunk;
        }

        // The limit counts open chunks plus chunks in the memory buffer; filesystem chunks are not
        // counted. With MaxChunksInMemory 10, 4 open chunks and 6 buffered ones, a new input runs
        // forceFlush before its chunk is made.
        if (_currentChunks.Count + _memoryBuffer.Count >= _options.MaxChunksInMemory)
        {
            await forceFlush();
        }

        // GetOrAdd returns the existing chunk if another caller added one for this name after the
        // lookup above.
        return _currentChunks.GetOrAdd(settings.Name, _ => new BufferChunk(settings));
    }

    /// <summary>
    /// Makes a flushed chunk its input's current chunk again.
    /// </summary>
    public void AddChunk(BufferChunk chunk) => _currentChunks[chunk.BufferInputName] = chunk;

    /// <summary>
    /// Sends the chunk once it reaches the input's chunk size.
    /// </summary>
    public async Task Handle(BufferInputSettings settings, BufferChunk chunk, CancellationToken cancellationToken = default)
    {
        // The check is inclusive: with ChunkSize 1000, a chunk whose Size is exactly 1000 is
        // closed.
        if (chunk.Size >= settings.ChunkSize)
        {
            await Close(settings, chunk, cancellationToken);
        }
    }

    /// <summary>
    /// Sends every input's current chunk and all buffered chunks.
    /// </summary>
    public async Task Flush(IDictionary<string, BufferInput> bufferInputs, CancellationToken cancellationToken = default)
    {
        foreach (var input in bufferInputs.Values)
        {
            if (!_currentChunks.TryGetValue(input.Settings.Name, out var chunk))
            {
                continue;
            }

            // Holds the chunk's semaphore while closing it; a chunk already flushed on another
            // path is skipped, as is an empty one.
            await chunk.Semaphore.WaitAsync(cancellationToken);
            try
            {
                if (!chunk.Flushed && chunk.Records.Count > 0)
                {
                    await Close(input.Settings, chunk, cancellationToken);
                }
            }
            finally
            {
                chunk.Semaphore.Release();
            }
        }

        // Runs even when nothing was closed here, so chunks left buffered by an earlier failed
        // send are retried.
        await SendPending(cancellationToken);
    }

    /// <summary>
    /// Sends the buffered chunks, oldest first, until one fails; what is not sent stays buffered.
    /// </summary>
    public async Task SendPending(CancellationToken cancellationToken = default)
    {
        await _sendSemaphore.WaitAsync(cancellationToken);
        try
        {
            // The memory buffer is drained before the filesystem buffer, each in CreatedAt order.
            foreach (var buffer in new ChunkBuffer[] { _memoryBuffer, _fileSystemBuffer })
            {
                foreach (var (streamKey, chunk) in buffer.Pending)
                {
                    // Each chunk goes in its own request, with its records serialized to binary
                    // JSON and the key read again for the bearer header.
                    await _collectorClient.AggregateAsync(new AggregateRequest
                        {
                            StreamKey = streamKey,
                            Records = ByteString.CopyFrom(ChunkHelper.ToBinaryJson(chunk.Records))
                        },
                        new Metadata { { "Authorization", $"Bearer {_keyAccessor.Value}" } },
                        cancellationToken: cancellationToken);
                    // A chunk is removed only after its call returns; a failing call ends both
                    // loops, so it and every later chunk stay buffered.
                    buffer.Remove(chunk);
                }
            }
        }
        catch (RpcException e)
        {
            // Only RpcException is caught here; the chunks left are retried on the next
            // SendPending.
            _logger.LogWarning("Chunks were not sent to the stream collector and stay buffered. Details: {Message}",
                e.Status.Detail);
        }
        finally
        {
            _sendSemaphore.Release();
        }
    }

    private async Task Close(BufferInputSettings settings, BufferChunk chunk, CancellationToken cancellationToken)
    {
        // Builds a separate chunk from the records, each passed through HandleRecord when one is
        // set, so the buffered copy does not depend on the open chunk.
        var closedChunk = new BufferChunk(settings);
        foreach (var record in chunk.Records)
        {
            closedChunk.Records.Add(settings.HandleRecord == null ? record : await settings.HandleRecord(record));
        }

        GetBuffer(settings.BufferType).Add(settings.StreamKey, closedChunk);
        chunk.Flush();
        _currentChunks.TryRemove(settings.Name, out _);

        // Every close triggers a send, so Handle and Flush deliver closed chunks straight away.
        await SendPending(cancellationToken);
    }

    /// <summary>
    /// Any buffer type other than the filesystem constant, including null, maps to the memory
    /// buffer.
    /// </summary>
    private ChunkBuffer GetBuffer(string bufferType) => bufferType == BufferConstants.BufferTypes.FileSystem
        ? _fileSystemBuffer
        : _memoryBuffer;
}
