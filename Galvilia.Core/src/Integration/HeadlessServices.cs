using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Integration;

/// <summary>
/// What the headless runs need from the desktop app — injected rather than
/// referenced, because they live in Galvilia.Core, which the desktop code depends on
/// and not vice versa.
/// </summary>
public sealed class HeadlessServices
{
    public required FfmpegPaths Paths { get; init; }
    public required string LogDirectory { get; init; }

    /// <summary>Evaluated on demand rather than captured as a value.</summary>
    public required Func<bool> HasProAccess { get; init; }

    /// <summary>
    /// Encoder probing is asynchronous and cancellable, and runs only when a run asks for it.
    /// </summary>
    public required Func<CancellationToken, Task<Core.Encoders.EncoderProbeResult>> Encoders { get; init; }

    public Action<string>? Log { get; init; }
    public Action<double>? Progress { get; init; }

    /// <summary>
    /// Defaults to on. Headless callers have to set it to false explicitly to turn it off.
    /// </summary>
    public bool FastStart { get; init; } = true;
}
