using Galvilia.Core.Diagnostics;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Media;

namespace Galvilia.Core.Import;

/// <summary>
/// Single-frame poster JPEG for the library, taken by ffmpeg from the file's first video stream
/// at a fixed fraction of its duration.
/// </summary>
public static class Thumbnailer
{
    /// <summary>Fraction of the file's duration to seek before decoding the one poster frame.</summary>
    public const double Fraction = 0.15;

    /// <summary>Longest side of the poster, in pixels.</summary>
    public const int MaxPixelSize = 160;

    /// <summary>
    /// Zero, negative, NaN and infinite durations all seek to 0; otherwise 15% of the duration,
    /// never under 0.1 s. A 60 s file seeks to 9.0 s, a 0.4 s file to 0.1 s.
    /// </summary>
    public static double SeekSeconds(double duration) =>
        !(duration > 0) || !double.IsFinite(duration)
            ? 0.0
            : Math.Max(0.1, duration * Fraction);

    /// <summary>
    /// One poster JPEG: <paramref name="seconds"/> in, <paramref name="output"/> = that one frame. <c>0:V:0</c> is
    /// the first video stream; the frame is scaled down to fit <paramref name="maxPixelSize"/> (at least 16),
    /// <c>pix_fmt=yuvj420p</c> gives a full-range JPEG and <c>-q:v 3</c> sets its quality.
    /// </summary>
    public static List<string> Arguments(string input, double seconds, string output, int maxPixelSize = MaxPixelSize)
    {
        // Values below 16, including zero or negative, are raised to 16 so the scale filter always
        // gets a usable box.
        int n = Math.Max(16, maxPixelSize);
        return
        [
            "-v", "error", "-y",
            "-ss", Math.Max(0.0, seconds).ToString("0.000", global::System.Globalization.CultureInfo.InvariantCulture),
            "-i", input,
            "-map", "0:V:0", "-frames:v", "1",
            "-vf", $"scale=w={n}:h={n}:force_original_aspect_ratio=decrease",
            "-pix_fmt", "yuvj420p",
            "-c:v", "mjpeg", "-q:v", "3",
            "-f", "image2", output,
        ];
    }

    /// <summary>True when <paramref name="output"/> holds a non-empty poster JPEG.</summary>
    public static async Task<bool> CreateAsync(FfmpegPaths paths, MediaInfo info, string output,
        CancellationToken ct = default)
    {
        if (!info.HasVideo) return false;
        try
        {
            // A bare file name has no directory part, so this throws and the catch below reports
            // it as a failed thumbnail.
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            ProcessResult r = await ProcessRunner.RunAsync(paths.FfmpegExe,
                    Arguments(info.Path, SeekSeconds(info.DurationSeconds), output, MaxPixelSize),
                    cancellationToken: ct, timeout: TimeSpan.FromSeconds(20));
            // Exit code 0 alone is not enough; an empty or absent output file also counts as
            // failure.
            bool ok = r.ExitCode == 0 && !r.WasCancelled && !r.TimedOut
                      && File.Exists(output) && new global::System.IO.FileInfo(output).Length > 0;
            // A cancelled run is the caller's choice, not a fault, so it is not logged as a
            // warning.
            if (!ok && !r.WasCancelled)
                Diag.Warn("thumb", $"no thumbnail for '{info.Path}': exit={r.ExitCode} timedOut={r.TimedOut} outputExists={File.Exists(output)}");
            return ok;
        }
        catch (Exception diagEx)
        {
            // The exception type and message say why ffmpeg didn't deliver, not just that it didn't.
            Diag.Warn("thumb", $"no thumbnail for '{info.Path}': {diagEx.GetType().Name}: {diagEx.Message}");
            return false;
        }
    }
}
