namespace Galvilia.Core.Encoders;

/// <summary>One encoder for a Settings dropdown - the engine's own name plus the row's label.</summary>
public sealed record EncoderCandidate(string FfmpegName, string DisplayName, bool IsHardware);

/// <summary>The outcome of probing one encoder: whether it works, and if not, a short reason.</summary>
public sealed record EncoderProbeEntry(string FfmpegName, bool Works, string? FailureSummary);

/// <summary>The video codec a re-encode asks for; each has its own encoder candidates. Persisted by name.</summary>
public enum VideoCodec
{
    H264,
    Hevc,
}

/// <summary>
/// One probe run: which encoders worked on this machine. <paramref name="EnvironmentKey"/> names the
/// ffmpeg build and GPU driver it was taken with, so a cached result is only reused for the same pair.
/// </summary>
public sealed record EncoderProbeResult(string EnvironmentKey, DateTime ProbedAtUtc, IReadOnlyList<EncoderProbeEntry> Entries)
{
    /// <summary>False for an encoder that failed or was never probed.</summary>
    public bool Works(string ffmpegName) => Entries.Any(e => e.Works && e.FfmpegName == ffmpegName);
}
