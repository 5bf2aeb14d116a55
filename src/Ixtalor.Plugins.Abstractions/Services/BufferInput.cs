using Ixtalor.Plugins.Abstractions.Models;

namespace Ixtalor.Plugins.Abstractions.Services;

/// <summary>
/// An input of a <see cref="DataBuffer"/>, kept in it while open.
/// </summary>
public abstract class BufferInput : IDisposable
{
    private readonly DataBuffer _dataBuffer;

    public BufferInputSettings Settings { get; }

    protected BufferInput(BufferInputSettings settings, DataBuffer dataBuffer)
    {
        Settings = settings;
        _dataBuffer = dataBuffer;
        dataBuffer.Open(this);
    }

    public abstract Task Write(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    public abstract Task Write(byte[] data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends what the buffer holds now.
    /// </summary>
    public Task ForceFlush(CancellationToken cancellationToken = default) => _dataBuffer.Flush(cancellationToken);

    public void Dispose()
    {
        _dataBuffer.Close(this);
        GC.SuppressFinalize(this);
    }
}
