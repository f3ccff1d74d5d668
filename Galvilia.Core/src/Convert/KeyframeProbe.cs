using System.Text.Json;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

public sealed record KeyframeLookup(double? Keyframe, LocText? Failure)
{
    public static KeyframeLookup Found(double keyframe) => new(keyframe, null);

    public static KeyframeLookup Failed(Func<string> reason) =>
        new(null, LocText.Of(reason));
}

/// <summary>
/// Keyframe lookup and <c>-ss</c> emission, shared by every lossless trim path. A keyframe can
/// be sub-microsecond late (<c>keyframe=18000012/18000000</c>), so seeking to its rounded value
/// lands on the previous GOP and silently drops the opening frames.
/// </summary>
public static class KeyframeProbe
{
    /// <summary>
    /// Lookback windows in seconds, escalating from 30 seconds up to 10 minutes, so short
    /// GOPs resolve with a small read and long ones still find a keyframe.
    /// </summary>
    public static readonly double[] LookbackSteps = [30, 120, 600];

    /// <summary>Nearest keyframe at or before <paramref name="time" />, escalating lookback.</summary>
    public static async Task<KeyframeLookup> FindKeyframeAsync(
        FfmpegPaths paths,
        string file,
        double time,
        double fileStart = 0,
        CancellationToken ct = default)
    {
        // At or before the file's own start there is nothing earlier to find, so the start itself
        // is the seek point.
        if (time <= fileStart)
        {
            return KeyframeLookup.Found(fileStart);
        }

        // Holds the width of the last window tried, so the failure message reports how far back
        // the search reached.
        var searched = 0.0;
        foreach (var step in LookbackSteps)
        {
            // One window from the lookback start up to just past the point of interest.
            var from = Math.Max(fileStart, time - step);
            // Shrinks below the step when the window is clamped at fileStart, e.g. time 20,
            // fileStart 0, step 30 gives 20.
            searched = time - from;

            ProcessResult? read;
            try
            {
                // The read ends half a second past the point so a keyframe exactly at it, or one
                // rounded a little late, is still inside the window.
                read = await ProcessRunner.RunAsync(
                    paths.FfprobeExe,
                    [
                        "-v",
                        "quiet",
                        "-select_streams",
                        "v:0",
                        "-show_entries",
                        "packet=pts_time,flags",
                        "-print_format",
                        "json",
                        "-read_intervals",
                        $"{Format(from)}%{Format(time + 0.5)}",
                        file
                    ],
                    timeout: TimeSpan.FromSeconds(60),
                    cancellationToken: ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return KeyframeLookup.Failed(() =>
                    Loc.L("读不出这个文件的关键帧信息，无法可靠地无损裁剪。"));
            }

            // Cancellation is rethrown instead of reported as a failure, so the caller sees a
            // cancelled operation rather than an error message.
            if (read.WasCancelled)
            {
                throw new OperationCanceledException(ct);
            }

            if (read.TimedOut)
            {
                return KeyframeLookup.Failed(() =>
                    Loc.L("查找关键帧超时，无法可靠地无损裁剪。"));
            }

            if (read.ExitCode != 0)
            {
                return KeyframeLookup.Failed(() =>
                    Loc.L("读不出这个文件的关键帧信息，无法可靠地无损裁剪。"));
            }

            var packets = ParsePackets(read.StdOut);
            // Packets arrive sorted by time, so this list is ascending, which Nearest relies on
            // when it scans from the end.
            var keyframes = new List<double>(
                packets.Where(p => p.Keyframe).Select(p => p.Time));
            // The last keyframe at or before the point of interest is the answer.
            if (Nearest(time, keyframes) is { } keyframe)
            {
                return KeyframeLookup.Found(keyframe);
            }

            // No keyframe at or before the point of interest and the window already
            // reached fileStart: a leading keyframe after the point is the only fallback.
            if (from <= fileStart)
            {
                // Only used when the very first packet read is itself a keyframe after the point;
                // any other layout gives up rather than guess.
                if (packets.Count > 0 && packets[0].Keyframe && time < packets[0].Time)
                {
                    return KeyframeLookup.Found(packets[0].Time);
                }

                // A wider step would clamp to the same fileStart and read the same window again,
                // so the loop stops here.
                break;
            }
        }

        // Reached when every step is used up or the window hit fileStart without a usable
        // keyframe.
        return KeyframeLookup.Failed(() =>
            Loc.Lf("在所选起点之前 {0} 内找不到关键帧，无法可靠地无损裁剪。", Timecode.Format(searched)) +
            Loc.L("可以把起点往后挪一些再试，或改用「重新编码」。"));
    }

    /// <summary>Parse <c>pts_time</c> and key-flag from ffprobe's packet JSON.</summary>
    public static List<(double Time, bool Keyframe)> ParsePackets(string json)
    {
        var packets = new List<(double Time, bool Keyframe)>();
        try
        {
            // Malformed output is caught below and yields whatever packets were gathered before
            // the error, possibly none.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("packets", out var array) ||
                array.ValueKind != JsonValueKind.Array)
            {
                return packets;
            }

            foreach (var packet in array.EnumerateArray())
            {
                // A missing or non-string flags value counts as not a keyframe.
                var flags = packet.TryGetProperty("flags", out var f) &&
                            f.ValueKind == JsonValueKind.String
                    ? f.GetString() ?? ""
                    : "";
                // Invariant culture is required: ffprobe always writes a dot, and a comma-decimal
                // locale would misread "12.5".
                if (packet.TryGetProperty("pts_time", out var t) &&
                    t.ValueKind == JsonValueKind.String &&
                    double.TryParse(t.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                {
                    // ffprobe marks keyframe packets with a K in the flags string.
                    packets.Add((seconds, flags.Contains('K')));
                }
            }
        }
        catch (JsonException)
        {
        }

        // Packets can come out in decode order, which differs from presentation order when
        // B-frames are present, so they are sorted by pts here.
        packets.Sort((a, b) => a.Time.CompareTo(b.Time));
        return packets;
    }

    /// <summary>Just the keyframe times, sorted.</summary>
    public static List<double> ParseKeyframeTimes(string json) =>
        [..ParsePackets(json).Where(p => p.Keyframe).Select(p => p.Time)];

    /// <summary>Largest keyframe ≤ <paramref name="time" /> (small tolerance).</summary>
    public static double? Nearest(double time, IReadOnlyList<double> keyframes)
    {
        // Scans from the end, so the keyframes must be ascending for the first match to be the
        // largest.
        for (var i = keyframes.Count - 1; i >= 0; i--)
        {
            // The 1 ms slack lets a keyframe printed slightly late still count, e.g. 18.000012 for
            // a point at 18.000.
            if (keyframes[i] <= time + 1e-3)
            {
                return keyframes[i];
            }
        }

        return null;
    }

    public static string Format(double seconds) =>
        seconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Like <see cref="Format" />, but rounds up by under a microsecond so the float ffmpeg
    /// parses back never lands just below an exact keyframe — which would seek to the GOP
    /// before it and drop the opening frames (see the class doc). 1 µs is far above float
    /// rounding and far below any frame.
    /// </summary>
    public static string FormatSeek(double seconds) =>
        (Math.Ceiling(Math.Round(seconds * 1_000_000, 3)) / 1_000_000)
        .ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Seek and duration arguments for a keep range: the first list goes before the input,
    /// the second after it. A missing or empty range returns no arguments.
    /// </summary>
    public static (List<string> before, List<string> after) TrimArguments(
        TrimRange range)
    {
        // A zero or negative duration would ask ffmpeg for an empty output, so it is treated like
        // no range at all.
        if (range is null || range.OutputDuration <= 0)
        {
            return ([], []);
        }

        return (
            ["-seek_timestamp", "1", "-ss", FormatSeek(range.Start)],
            ["-t", Format(range.OutputDuration), "-avoid_negative_ts", "make_zero"]);
    }
}
