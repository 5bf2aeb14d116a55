namespace Ixtalor.Plugins.Abstractions.Models;

/// <summary>
/// Settings of a data buffer input.
/// </summary>
public class BufferInputSettings
{
    public string Name { get; }

    public string StreamKey { get; set; }

    public string BufferType { get; }

    public string Format { get; }

    /// <summary>
    /// The bytes that end a record; with none, each write is a record.
    /// </summary>
    public byte[] Separator { get; set; } = [];

    /// <summary>
    /// Max chunk size in bytes.
    /// </summary>
    public int ChunkSize { get; set; } = 32 * 1024;

    /// <summary>
    /// Turns a record into what is sent.
    /// </summary>
    public Func<byte[], Task<byte[]>>? HandleRecord { get; set; }

    /// <param name="name">The input's name.</param>
    /// <param name="streamKey">The stream key the records are sent under.</param>
    /// <param name="bufferType">The buffer type.</param>
    /// <param name="format">The records' format.</param>
    public BufferInputSettings(string name, string streamKey, string bufferType, string format)
    {
        Name = name;
        StreamKey = streamKey;
        BufferType = bufferType;
        Format = format;
    }
}
