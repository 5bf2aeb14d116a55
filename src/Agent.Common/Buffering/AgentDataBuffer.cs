/*
 * Data buffer that accepts the memory and filesystem buffer types and the JSON or unformatted
 * record formats. It creates an AgentBufferInput for each input's settings, all sharing one
 * ChunkManager, and hands flushing of the registered inputs to that manager.
 */
using Microsoft.Extensions.Logging;
using Ixtalor.Plugins.Abstractions.Models;
using Ixtalor.Plugins.Abstractions.Services;
using System.Collections.Generic;

namespace Agent.Common.Buffering;

public class AgentDataBuffer : DataBuffer
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ChunkManager _chunkManager;

    public AgentDataBuffer(
        ILoggerFactory loggerFactory,
        ChunkManager chunkManager)
    {
        _loggerFactory = loggerFactory;
        _chunkManager = chunkManager;
    }

    protected override IEnumerable<string> BufferTypes => new[]
    {
        BufferConstants.BufferTypes.Memory,
        BufferConstants.BufferTypes.FileSystem
    };

    protected override IEnumerable<string> Formats { get; } = new[]
    {
        BufferConstants.Formats.Json,
        BufferConstants.Formats.None
    };

    public override BufferInput InitInput(BufferInputSettings settings)
    {
        return new AgentBufferInput(settings, this, _chunkManager, _loggerFactory.CreateLogger<AgentBufferInput>());
    }

    /// <summary>
    /// Returns the BufferInputs dictionary held by the base class.
    /// </summary>
    public IDictionary<string, BufferInput> GetBufferInputs()
    {
        return BufferInputs;
    }

    protected override Task Flush(CancellationToken cancellationToken = default)
    {
        return _chunkManager.Flush(BufferInputs, cancellationToken);
    }
}
