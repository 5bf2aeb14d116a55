/*
 * Stores closed chunks as protobuf files, one file per chunk named by its id, in one directory per
 * stream key, and tracks them in the base dictionary until removal deletes the file. Add refuses a
 * chunk when the files already on disk plus the new chunk would pass the total limit. LoadBacklog
 * reads back files from an earlier run that are not yet tracked, recovering each stream key from
 * the name of the file's directory.
 */
using Agent.Common.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ProtoBuf;

namespace Agent.Common.Buffering;

/// <summary>
/// The <c>filesystem</c> buffer type: each closed chunk is kept as a protobuf file
/// under Buffer:BufferPath/&lt;stream key&gt;/ until sent.
/// </summary>
public class FileSystemBuffer : ChunkBuffer
{
    private const string FilePattern = "*.chunk";

    private readonly BufferOptions _options;
    private readonly ILogger<FileSystemBuffer> _logger;

    public FileSystemBuffer(IOptions<Settings> settings, ILogger<FileSystemBuffer> logger)
    {
        _options = settings.Value.Buffer;
        _logger = logger;
    }

    /// <summary>
    /// Whether chunks left from an earlier run are still unsent.
    /// </summary>
    public bool HasBacklog => Chunks.Values.Any(x => x.Chunk.Backlogged);

    public override void Add(string streamKey, BufferChunk chunk)
    {
        var directory = Directory.CreateDirectory(Path.Combine(_options.BufferPath, streamKey));
        // The total is recomputed on each add by scanning every chunk file under the buffer path,
        // across all stream keys.
        var totalSize = Directory.EnumerateFiles(_options.BufferPath, FilePattern, SearchOption.AllDirectories)
            .Sum(x => new FileInfo(x).Length);
        // A chunk over the limit is dropped with a warning: it is neither written nor tracked, and
        // nothing is thrown to the caller.
        if (totalSize + chunk.Size > _options.BufferTotalLimitSize)
        {
            _logger.LogWarning("Buffer total limit size is reached. Chunk of stream {StreamKey} is dropped.", streamKey);
            return;
        }

        // FilePattern[1..] is ".chunk", so the file name is the chunk id plus that extension,
        // which the scans here match.
        var path = Path.Combine(directory.FullName, chunk.Id + FilePattern[1..]);
        using (var file = File.Create(path))
        {
            Serializer.Serialize(file, chunk);
        }

        chunk.SetFileInfo(new FileInfo(path));
        base.Add(streamKey, chunk);
    }

    public override void Remove(BufferChunk chunk)
    {
        chunk.RemoveFile();
        base.Remove(chunk);
    }

    /// <summary>
    /// Reads back chunk files left from an earlier run, as many as Buffer:BacklogMemoryLimit holds.
    /// </summary>
    /// <returns>How many chunks were read.</returns>
    public int LoadBacklog()
    {
        if (string.IsNullOrEmpty(_options.BufferPath) || !Directory.Exists(_options.BufferPath))
        {
            return 0;
        }

        // Files already tracked are skipped, so a later call loads the next batch instead of
        // duplicates.
        var loadedPaths = Chunks.Values.Select(x => x.Chunk.FilePath).ToHashSet();
        var size = 0L;
        var count = 0;
        foreach (var file in new DirectoryInfo(_options.BufferPath).EnumerateFiles(FilePattern, SearchOption.AllDirectories)
                     .Where(x => !loadedPaths.Contains(x.FullName)))
        {
            // The first file is always loaded, even when it is bigger than the limit. With a limit
            // of 10 and files of 4, 5 and 3, the totals go 4 and then 9, and the third file would
            // make 12, so loading stops there.
            if (count > 0 && size + file.Length > _options.BacklogMemoryLimit)
            {
                break;
            }

            using var stream = file.OpenRead();
            var chunk = Serializer.Deserialize<BufferChunk>(stream);
            // Marks the chunk so that HasBacklog reports it until it is removed.
            chunk.Backlogged = true;
            chunk.SetFileInfo(file);
            // The parent directory's name is the stream key, as Add lays out the files.
            base.Add(file.Directory!.Name, chunk);
            size += file.Length;
            count++;
        }

        return count;
    }
}
