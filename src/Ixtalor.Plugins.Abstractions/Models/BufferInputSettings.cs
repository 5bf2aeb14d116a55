namespace Ixtalor.Plugins.Abstractions.Models;

/// <summary>
/// Settings of a data buffer input.
/// </summary>
/// <param name="name">The input's name.</param>
/// <param name="streamKey">The stream key the records are sent under.</param>
/// <param name="bufferType">The buffer type.</param>
/// <param name="format">The records' format.</param>
public class BufferInputSettings(string name, string streamKey, string bufferType, string format)
{
    public string Name { get; } = name;

    public string StreamKey { get; set; } = streamKey;

    public string BufferType { get; } = bufferType;

    public string Format { get; } = format;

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
}
