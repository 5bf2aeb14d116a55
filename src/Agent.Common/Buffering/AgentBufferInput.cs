/*
 * Splits incoming bytes into records on the configured separator and appends complete records to
 * the current chunk, which it gets from the chunk manager. Bytes after the last separator are kept
 * in _currentRecord and put in front of the next write, so one record may span several Write
 * calls. Each append runs under the chunk's semaphore. A chunk already marked flushed gets a new
 * identity and is added back to the manager before use. Records over the chunk size, or not JSON
 * objects when the format is JSON, are dropped with a warning, and exceptions are logged rather
 * than rethrown.
 */
using System.Buffers;
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;

namespace Agent.Common.Buffering;

internal class AgentBufferInput : BufferInput
{
    private readonly ChunkManager _chunkManager;
    private readonly ILogger<AgentBufferInput> _logger;
    /// <summary>
    /// Bytes of a record whose separator has not arrived yet; reset to empty when the record
    /// completes or grows past the chunk size.
    /// </summary>
    private byte[] _currentRecord = Array.Empty<byte>();

    public AgentBufferInput(
        BufferInputSettings settings,
        DataBuffer dataBuffer,
        ChunkManager chunkManager,
        ILogger<AgentBufferInput> logger) : base(settings, dataBuffer)
    {
        _chunkManager = chunkManager;
        _logger = logger;
    }

    public override Task Write(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        return WriteCore(data, cancellationToken);
    }

    public override Task Write(byte[] data, CancellationToken cancellationToken = default)
    {
        return WriteCore(data, cancellationToken);
    }

    private async Task WriteCore(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no separator, each call's data is treated as one complete record.
            if (Settings.Separator.Length > 0)
            {
                await WriteWithSeparator(data, cancellationToken);
            }
            else
            {
                await Write(data, true, cancellationToken);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while writing data to buffer input {Name}.", Settings.Name);
        }
    }

    private async Task WriteWithSeparator(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        var currentPart = data;
        var start = 0;
        while (currentPart.Length > 0)
        {
            // The search runs over the whole original data from start, so the index is absolute.
            // For "a\nb" with separator "\n": index 1 writes "a" as complete and start becomes 2.
            // The next search returns -1, so "b" is written as incomplete and carried over.
            var delimiterIndex = ChunkHelper.IndexOf(data.Span, Settings.Separator, start);
            currentPart = delimiterIndex < 0
                ? currentPart
                : data.Slice(start, delimiterIndex - start);
            // An empty part marked complete still closes out the carried bytes as a record, e.g.
            // when data begins with the separator. Data ending in the separator leaves an empty
            // tail, which ends the loop.
            await Write(currentPart, delimiterIndex >= 0, cancellationToken);

            if (delimiterIndex == -1)
            {
                break;
            }

            var delimiter = delimiterIndex + Settings.Separator.Length;
            currentPart = data.Slice(delimiter, data.Length - delimiter);
            start = delimiter;
        }
    }

    private async Task Write(ReadOnlyMemory<byte> data, bool complete = false, CancellationToken cancellationToken = default)
    {
        // An empty incomplete part adds nothing, but an empty complete part must pass so the
        // pending record gets stored.
        if (data.Length == 0 && !complete)
        {
            return;
        }

        // Only this part is checked here; the length including carried bytes is checked again
        // below, and only for incomplete records.
        if (data.Length > Settings.ChunkSize)
        {
            _logger.LogWarning("Buffer record is larger than chunk size limit. Skipping record.");
            return;
        }

        var chunk = await _chunkManager.GetCurrentChunk(Settings, () => ForceFlush(cancellationToken), cancellationToken);

        // Serialises changes to the chunk's Records and the Handle call on the same chunk.
        await chunk.Semaphore.WaitAsync(cancellationToken);
        try
        {
            // A flushed chunk is reused: it gets a new Id and CreatedAt and is added to the
            // manager again.
            if (chunk.Flushed)
            {
                chunk.RefreshMetainfo();
                _chunkManager.AddChunk(chunk);
            }

            // Joins the carried bytes and the new part, e.g. carried "ab" plus "c" gives "abc".
            var temp = new byte[_currentRecord.Length + data.Length];
            Buffer.BlockCopy(_currentRecord, 0, temp, 0, _currentRecord.Length);
            Buffer.BlockCopy(data.ToArray(), 0, temp, _currentRecord.Length, data.Length);

            if (complete)
            {
                _currentRecord = Array.Empty<byte>();
                // The carried bytes are already cleared, so an invalid record is dropped entirely.
                if (Settings.Format == BufferConstants.Formats.Json && !ChunkHelper.IsValidJsonObject(temp))
                {
                    _logger.LogWarning("Buffer record is not in format '{Format}' and will be ignored.", Settings.Format);
                    return;
                }

                chunk.Records.Add(temp);
            }
            else
            {
                _currentRecord = temp;
                if (_currentRecord.Length > Settings.ChunkSize)
                {
                    _currentRecord = Array.Empty<byte>();
                    _logger.LogWarning("Record is incomplete and chunk size limit is already exceeded. Skipping record.");
                    return;
                }
            }

            // Also runs for incomplete parts, although Records did not change.
            await _chunkManager.Handle(Settings, chunk, cancellationToken);
        }
        finally
        {
            chunk.Semaphore.Release();
        }
    }
}
