/*
 * A batch of records for one buffer input that can be stored with protobuf. Only Version,
 * CreatedAt and Records carry ProtoMember tags, so Id, file details and flags are not serialised.
 * Flush clears the records and sets Flushed, and RefreshMetainfo readies the chunk for reuse under
 * a new Id.
 */
using Ixtalor.Plugins.Abstractions.Models;
using ProtoBuf;

namespace Agent.Common.Buffering;

[ProtoContract]
public class BufferChunk
{
    [ProtoMember(1)]
    public byte Version { get; set; } = 1;

    [ProtoMember(2)]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [ProtoMember(3)]
    public List<byte[]> Records { get; set; } = new();

    public Guid Id { get; set; } = Guid.NewGuid();

    public long Size
    {
        get
        {
            // Once a file length is set, it is reported even if Records is not empty.
            if (FileLength > 0)
            {
                return FileLength;
            }

            return Records.Sum(x => x.Length);
        }
    }

    public string FilePath { get; set; }

    public long FileLength { get; set; }

    public bool Backlogged { get; set; }

    public bool Flushed { get; set; }

    public string BufferInputName { get; set; } = string.Empty;

    /// <summary>
    /// One slot, so only one writer holds the chunk at a time.
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);

    public BufferChunk()
    {
    }

    public BufferChunk(BufferInputSettings bufferInputSettings)
    {
        BufferInputName = bufferInputSettings.Name;
    }

    public void SetFileInfo(FileInfo fileInfo)
    {
        FilePath = fileInfo.FullName;
        FileLength = fileInfo.Length;
    }

    public void RemoveFile()
    {
        if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }

        // Resetting the length makes Size fall back to summing the records.
        FilePath = null;
        FileLength = 0;
    }

    public void Flush()
    {
        Records.Clear();
        Flushed = true;
    }

    public void RefreshMetainfo()
    {
        Id = Guid.NewGuid();
        CreatedAt = DateTime.UtcNow;
        Flushed = false;
    }
}
