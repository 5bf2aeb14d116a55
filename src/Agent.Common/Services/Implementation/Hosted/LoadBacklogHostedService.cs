using Agent.Common.Buffering;
using Agent.Common.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Agent.Common.Services.Implementation.Hosted;

/// <summary>
/// At start, reads back the chunk files left from an earlier run, within Buffer:BacklogMemoryLimit, and sends them.
/// </summary>
public class LoadBacklogHostedService : BackgroundService
{
    private readonly FileSystemBuffer _fileSystemBuffer;
    private readonly ChunkManager _chunkManager;
    private readonly TimeSpan _flushTime;
    private readonly ILogger<LoadBacklogHostedService> _logger;

    public LoadBacklogHostedService(
        FileSystemBuffer fileSystemBuffer,
        ChunkManager chunkManager,
        IOptions<Settings> settings,
        ILogger<LoadBacklogHostedService> logger)
    {
        _fileSystemBuffer = fileSystemBuffer;
        _chunkManager = chunkManager;
        _flushTime = settings.Value.Buffer.FlushTime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int count;
        while ((count = _fileSystemBuffer.LoadBacklog()) > 0)
        {
            _logger.LogInformation("{Count} backlogged chunks were loaded.", count);
            await _chunkManager.SendPending(stoppingToken);

            // what is not sent now is sent at a later flush
            while (_fileSystemBuffer.HasBacklog)
            {
                await Task.Delay(_flushTime, stoppingToken);
            }
        }
    }
}
