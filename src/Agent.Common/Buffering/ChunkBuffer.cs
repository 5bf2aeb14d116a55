using System.Collections.Concurrent;

namespace Agent.Common.Buffering;

/// <summary>
/// Keeps the closed chunks of one buffer type until they are sent.
/// </summary>
public abstract class ChunkBuffer
{
    /// <summary>
    /// Keyed by chunk Id, so adding a chunk with the same Id replaces the earlier entry.
    /// </summary>
    protected ConcurrentDictionary<Guid, (string StreamKey, BufferChunk Chunk)> Chunks { get; } = new();

    public int Count => Chunks.Count;

    /// <summary>
    /// The chunks to send, oldest first.
    /// </summary>
    public IReadOnlyList<(string StreamKey, BufferChunk Chunk)> Pending
        => Chunks.Values.OrderBy(x => x.Chunk.CreatedAt).ToList();

    public virtual void Add(string streamKey, BufferChunk chunk) => Chunks[chunk.Id] = (streamKey, chunk);

    /// <summary>
    /// Removing a chunk that is not held does nothing.
    /// </summary>
    public virtual void Remove(BufferChunk chunk) => Chunks.TryRemove(chunk.Id, out _);
}
