using System.Collections.Concurrent;
using Ixtalor.Plugins.Abstractions.Models;

namespace Ixtalor.Plugins.Abstractions.Services;

/// <summary>
/// Buffer that plugins write records into; the host sends them on.
/// </summary>
public abstract class DataBuffer
{
    /// <summary>
    /// The open inputs by name.
    /// </summary>
    protected IDictionary<string, BufferInput> BufferInputs { get; } = new ConcurrentDictionary<string, BufferInput>();

    protected abstract IEnumerable<string> BufferTypes { get; }

    protected abstract IEnumerable<string> Formats { get; }

    /// <summary>
    /// Opens an input.
    /// </summary>
    public abstract BufferInput InitInput(BufferInputSettings settings);

    /// <summary>
    /// Sends what the inputs hold.
    /// </summary>
    protected internal abstract Task Flush(CancellationToken cancellationToken = default);

    internal void Open(BufferInput input)
    {
        if (!BufferTypes.Contains(input.Settings.BufferType))
            throw new NotSupportedException($"Buffer type '{input.Settings.BufferType}' is not supported.");

        if (!Formats.Contains(input.Settings.Format))
            throw new NotSupportedException($"Format '{input.Settings.Format}' is not supported.");

        BufferInputs[input.Settings.Name] = input;
    }

    internal void Close(BufferInput input) => BufferInputs.Remove(input.Settings.Name);
}
