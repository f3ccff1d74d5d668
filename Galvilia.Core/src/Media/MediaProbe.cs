/*
 * Runs ffprobe on a file, asking for JSON that describes its container format and its streams, and
 * turns the result into a MediaInfo holding one StreamInfo per stream. ProbeAsync makes its checks
 * in a fixed order: the file must exist, then the run must not be cancelled, must not time out and
 * must exit with 0, and finally the parsed result must hold video or audio. Each user-facing
 * failure becomes a MediaProbeException that carries a localized reason and the raw ffprobe output
 * as detail. Parse never fails on a missing field: Str, Int and Dbl give null or 0 instead and
 * accept numbers written either as JSON numbers or as strings.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Media;

/// <summary>
/// The reason is kept as a delegate, so Reason renders again in whatever language is current each
/// time it is shown. The base Message is rendered only once, in the language current at
/// construction.
/// </summary>
public sealed class MediaProbeException : Exception
{
    public LocText Reason { get; }
    public string? Detail { get; }

    public MediaProbeException(Func<string> reason, string? detail) : base(reason())
    {
        Reason = LocText.Of(reason);
        Detail = detail;
    }
}

/// Reads what a file actually contains, via ffprobe. This is the only place that knows its JSON shape.
public static class MediaProbe
{
    /// Throws `MediaProbeException` for anything the user could act on (missing file, not media,
    /// corrupt). Cancellation throws `OperationCanceledException` rather than an error, so a closed
    /// window stops quietly.
    public static async Task<MediaInfo> ProbeAsync(
        FfmpegPaths paths, string file, CancellationToken ct = default)
    {
        if (!File.Exists(file))
            throw new MediaProbeException(() => Loc.L("找不到这个文件，可能已被移动或删除。"), file);

        var result = await ProcessRunner.RunAsync(paths.FfprobeExe, new List<string>
        {
            "-v", "error",
            "-print_format", "json",
            "-show_format", "-show_streams",
            file
        }, cancellationToken: ct, timeout: TimeSpan.FromSeconds(30));

        // This is checked before TimedOut and ExitCode, so a cancelled run surfaces as
        // cancellation and is never reported as a timeout or a failed exit code.
        if (result.WasCancelled) throw new OperationCanceledException(ct);

        if (result.TimedOut)
            throw new MediaProbeException(() =>
                Loc.L("读取媒体信息超时。"), string.Join('\n', result.StdErrLines));

        if (result.ExitCode != 0)
            throw new MediaProbeException(() =>
                Loc.L("无法识别这个文件，它可能已损坏，或不是音视频文件。"), string.Join('\n', result.StdErrLines));

        var info = Parse(file, result.StdOut);
        // Here the detail is stdout rather than stderr, because ffprobe succeeded and the JSON
        // itself shows what it found.
        if (!info.HasVideo && !info.HasAudio)
            throw new MediaProbeException(() => Loc.L("这个文件里没有可处理的音频或视频。"), result.StdOut);
        return info;
    }

    public static MediaInfo Parse(string file, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var streams = new List<StreamInfo>();
        if (root.TryGetProperty("streams", out var streamsEl))
        {
            foreach (var s in streamsEl.EnumerateArray())
            {
                // A missing disposition leaves a default element whose ValueKind is Undefined.
                // Calling TryGetProperty on such an element throws, which is why every read of
                // disposition below first checks that it is an Object.
                var disposition = s.TryGetProperty("disposition", out var d) ? d : default;
                string? lang = null;
                if (s.TryGetProperty("tags", out var tags) &&
                    tags.TryGetProperty("language", out var l))
                    lang = l.GetString();

                // FrameRate prefers avg_frame_rate and falls back to r_frame_rate when that gives
                // 0. For example, avg "0/0" gives 0 because its denominator is not positive, so an
                // r_frame_rate of "25/1" is used and gives 25. BitRate and SampleRate are read as
                // doubles and then truncated.
                streams.Add(new StreamInfo(
                    Index: Int(s, "index"),
                    CodecType: Str(s, "codec_type") ?? "",
                    CodecName: Str(s, "codec_name") ?? "",
                    Width: Int(s, "width"),
                    Height: Int(s, "height"),
                    Channels: Int(s, "channels"),
                    Language: lang,
                    IsDefault: disposition.ValueKind == JsonValueKind.Object &&
                               Int(disposition, "default") == 1,
                    IsAttachedPic: disposition.ValueKind == JsonValueKind.Object &&
                                   Int(disposition, "attached_pic") == 1,
                    CodecTag: Str(s, "codec_tag_string") ?? "",
                    FrameRate: Rate(Str(s, "avg_frame_rate")) is var fr and > 0 ? fr
                        : Rate(Str(s, "r_frame_rate")),
                    BitRate: (long)Dbl(s, "bit_rate"),
                    SampleRate: (int)Dbl(s, "sample_rate"))
                { IsForced = disposition.ValueKind == JsonValueKind.Object &&
                             Int(disposition, "forced") == 1 });
            }
        }

        var format = root.TryGetProperty("format", out var formatEl)
            ? formatEl : default;

        double duration = format.ValueKind == JsonValueKind.Object
            ? Dbl(format, "duration") : 0;
        long size = format.ValueKind == JsonValueKind.Object
            ? (long)Dbl(format, "size") : 0;

        // If ffprobe reports no positive size, the file's length on disk is used instead.
        if (size <= 0 && File.Exists(file))
            size = new FileInfo(file).Length;

        return new MediaInfo(
            Path: file,
            FileSize: size,
            DurationSeconds: duration,
            FormatName: format.ValueKind == JsonValueKind.Object
                ? Str(format, "format_name") ?? ""
                : "",
            BitRate: format.ValueKind == JsonValueKind.Object
                ? (long)Dbl(format, "bit_rate") : 0,
            Streams: streams)
        { StartTime = format.ValueKind == JsonValueKind.Object
            ? Dbl(format, "start_time") : 0 };
    }

    /// Frame rates come as the string "30000/1001", never a number.
    public static double Rate(string? fraction)
    {
        // For example, "30000/1001" gives about 29.97 and "25" gives 25. Zero or negative
        // numerators and non-positive denominators give 0, and text after a second slash is
        // ignored.
        if (string.IsNullOrEmpty(fraction)) return 0;
        var parts = fraction.Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
            return 0;
        if (parts.Length == 1) return num > 0 ? num : 0;
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den) || den <= 0 || num <= 0)
            return 0;
        return num / den;
    }

    static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    static int Int(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        // A JSON number that does not fit a 32-bit integer, such as 1.5, gives 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out n)) return n;
        return 0;
    }

    static double Dbl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d;
        return 0;
    }
}
