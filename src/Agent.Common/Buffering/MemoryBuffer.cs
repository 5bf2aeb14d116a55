namespace Agent.Common.Buffering;

/// <summary>
/// The <c>memory</c> buffer type: closed chunks are kept in memory until sent.
/// </summary>
public class MemoryBuffer : ChunkBuffer
{
}
