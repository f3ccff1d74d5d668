using Galvilia.Core.Ffmpeg;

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

/// <summary>
/// Which video encoders this ffmpeg build can really use here. Each candidate gets a short test encode
/// of a synthetic clip, because a listed encoder may still lack its GPU, driver or runtime DLL.
/// </summary>
public static class EncoderProbe
{
    /// <summary>How long one test encode may take before the candidate counts as not working.</summary>
    public static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(20);

    // Fallback order per codec: the hardware encoders first, then the bundled software one.
    private static readonly EncoderCandidate[] H264 =
    [
        new("h264_nvenc", "NVIDIA NVENC", true),
        new("h264_qsv", "Intel Quick Sync", true),
        new("h264_amf", "AMD AMF", true),
        new("h264_mf", "Media Foundation", true),
        new("libopenh264", "OpenH264", false),
    ];

    private static readonly EncoderCandidate[] Hevc =
    [
        new("hevc_nvenc", "NVIDIA NVENC (HEVC)", true),
        new("hevc_qsv", "Intel Quick Sync (HEVC)", true),
        new("hevc_amf", "AMD AMF (HEVC)", true),
        new("hevc_mf", "Media Foundation (HEVC)", true),
        new("libkvazaar", "Kvazaar", false),
    ];

    /// <summary>Every encoder tried for the codec, in fallback order.</summary>
    public static IEnumerable<EncoderCandidate> Candidates(VideoCodec codec) => codec == VideoCodec.Hevc ? Hevc : H264;

    /// <summary>The candidates the probe found working, still in fallback order.</summary>
    public static IReadOnlyList<EncoderCandidate> Usable(VideoCodec codec, EncoderProbeResult result)
        => Candidates(codec).Where(c => result.Works(c.FfmpegName)).ToList();

    /// <summary>The row label of a known encoder; any other name is shown as it is.</summary>
    public static string DisplayName(string ffmpegName)
        => H264.Concat(Hevc).FirstOrDefault(c => c.FfmpegName == ffmpegName)?.DisplayName ?? ffmpegName;

    /// <summary>The version word of <c>ffmpeg -version</c> ("7.1.1-essentials_build-..."); throws when ffmpeg does not run.</summary>
    public static async Task<string> FfmpegVersionAsync(FfmpegPaths paths, CancellationToken ct = default)
    {
        var result = await ProcessRunner.RunAsync(paths.FfmpegExe, ["-hide_banner", "-version"],
            cancellationToken: ct, timeout: TestTimeout).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var first = result.StdOut.Split('\n', 2)[0].Trim();
        if (result.ExitCode != 0 || first.Length == 0)
            throw new InvalidOperationException($"ffmpeg -version failed (exit {result.ExitCode})");
        // "ffmpeg version 7.1.1-essentials_build Copyright ..." -> the word after "version".
        var words = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 2 && words[1] == "version" ? words[2] : first;
    }

    /// <summary>The cache key: a probe holds only for the same ffmpeg build on the same GPU drivers.</summary>
    public static string BuildEnvironmentKey(string ffmpegVersion, string gpuFingerprint) => $"ffmpeg={ffmpegVersion}|gpu={gpuFingerprint}";

    /// <summary>Test-encodes every candidate of both codecs, one after another (hardware sessions are scarce).</summary>
    public static async Task<EncoderProbeResult> ProbeAsync(FfmpegPaths paths, string environmentKey, CancellationToken ct = default)
    {
        var entries = new List<EncoderProbeEntry>();
        foreach (var candidate in H264.Concat(Hevc))
            entries.Add(await TestAsync(paths, candidate.FfmpegName, ct).ConfigureAwait(false));
        return new EncoderProbeResult(environmentKey, DateTime.UtcNow, entries);
    }

    private static async Task<EncoderProbeEntry> TestAsync(FfmpegPaths paths, string encoder, CancellationToken ct)
    {
        // Ten frames of 640x360 (a multiple of 8 for Kvazaar, above every hardware minimum), encoded to nothing.
        var result = await ProcessRunner.RunAsync(paths.FfmpegExe,
            ["-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=640x360:r=30",
             "-frames:v", "10", "-c:v", encoder, "-b:v", "1000k", "-pix_fmt", "yuv420p", "-an", "-f", "null", "-"],
            cancellationToken: ct, timeout: TestTimeout).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (result.ExitCode == 0 && !result.TimedOut) return new EncoderProbeEntry(encoder, true, null);
        var summary = result.TimedOut
            ? $"no answer within {TestTimeout.TotalSeconds:0} s"
            : result.StdErrLines.LastOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? $"exit {result.ExitCode}";
        return new EncoderProbeEntry(encoder, false, summary);
    }
}
