using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Subtitles;

public sealed record BurnEncoding(BurnEncoderKind Kind, BurnRateControl RateControl, int Crf, string Preset)
{
    public const int DefaultCrf = 18;
    public const int MinCrf = 0;
    public const int MaxCrf = 51;
    public const string DefaultPreset = "medium";

    // Legacy keeps the bitrate-driven behavior; Default starts from quality mode.
    public static BurnEncoding Legacy { get; } = new(BurnEncoderKind.Gpu, BurnRateControl.Bitrate, DefaultCrf, DefaultPreset);
    public static BurnEncoding Default { get; } = new(BurnEncoderKind.Gpu, BurnRateControl.Quality, DefaultCrf, DefaultPreset);

    public static IReadOnlyList<string> Presets { get; } =
        new[] { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };

    public string? ExternalFfmpeg { get; init; }
    /// <summary>
    /// TwoPass counts as bitrate-driven as well as Bitrate.
    /// </summary>
    public bool UsesBitrate => RateControl != BurnRateControl.Quality;
}

/// <summary>Quality-mode and extra arguments for each FFmpeg H.264 encoder. OpenH264 runs in quality
/// rate control bounded by qmin/qmax.</summary>
public static class BurnEncoders
{
    public const string CpuEncoder = "libopenh264";
    public const string X264Encoder = "libx264";

    public const int MfQuality = 95;
    public const int NvencCq = 19;
    public const int QsvGlobalQuality = 20;
    public const int AmfQp = 20;
    public const int OpenH264MinQp = 16;
    public const int OpenH264MaxQp = 20;

    public static string DisplayName(BurnEncoderKind k) => k switch
    {
        BurnEncoderKind.Cpu => Loc.L("CPU"),
        BurnEncoderKind.X264 => Loc.L("CPU · x264"),
        _ => Loc.L("GPU"),
    };

    public static string RateControlName(BurnRateControl r) => r switch
    {
        BurnRateControl.Bitrate => Loc.L("按码率"),
        BurnRateControl.TwoPass => "2Pass",
        _ => Loc.L("画质优先"),
    };

    /// <summary>Which rate controls each encoder can be driven with. 2Pass is offered for libx264 only;
    /// every other encoder gets Quality and Bitrate.</summary>
    public static IReadOnlyList<BurnRateControl> RateControls(BurnEncoderKind k) =>
        k == BurnEncoderKind.X264
            ? new[] { BurnRateControl.Quality, BurnRateControl.Bitrate, BurnRateControl.TwoPass }
            : new[] { BurnRateControl.Quality, BurnRateControl.Bitrate };

    /// <summary>Quality-mode arguments per encoder: MF quality, NVENC VBR with a CQ target, QSV global
    /// quality, AMF constant QP (B frames two steps higher), OpenH264 quality mode bounded by qmin/qmax,
    /// and x264 CRF clamped to 0-51 with the chosen preset.</summary>
    public static IReadOnlyList<string> QualityArguments(string encoder, int crf, string preset) =>
        encoder switch
        {
            "h264_mf" => new[] { "-rate_control", "quality", "-quality", MfQuality.ToString(CultureInfo.InvariantCulture) },
            "h264_nvenc" => new[] { "-preset", "p5", "-rc", "vbr", "-cq", NvencCq.ToString(CultureInfo.InvariantCulture), "-b:v", "0" },
            "h264_qsv" => new[] { "-global_quality", QsvGlobalQuality.ToString(CultureInfo.InvariantCulture) },
            "h264_amf" => new[] { "-rc", "cqp", "-qp_i", AmfQp.ToString(CultureInfo.InvariantCulture), "-qp_p", AmfQp.ToString(CultureInfo.InvariantCulture),
                                  "-qp_b", (AmfQp + 2).ToString(CultureInfo.InvariantCulture) },
            CpuEncoder => new[] { "-profile:v", "100", "-rc_mode", "quality", "-b:v", "60000k",
                                  "-qmin", OpenH264MinQp.ToString(CultureInfo.InvariantCulture),
                                  "-qmax", OpenH264MaxQp.ToString(CultureInfo.InvariantCulture) },
            X264Encoder => new[] { "-crf", Math.Clamp(crf, BurnEncoding.MinCrf, BurnEncoding.MaxCrf).ToString(CultureInfo.InvariantCulture), "-preset", preset },
            _ => Array.Empty<string>(),
        };

    // OpenH264 keeps the high profile and x264 keeps its chosen preset while bitrate-driven.
    public static IReadOnlyList<string> BitrateExtraArguments(string encoder, string preset) =>
        encoder switch
        {
            CpuEncoder => new[] { "-profile:v", "100" },
            X264Encoder => new[] { "-preset", preset },
            _ => Array.Empty<string>(),
        };
}

/// <summary>One file's cut, in seconds on the source timeline.</summary>
public sealed record BurnTimeRange(double Start, double End)
{
    public double Duration => Math.Max(0, End - Start);

    public static string ModeName(BurnRangeMode m) => m switch
    {
        BurnRangeMode.Subtitles => Loc.L("与字幕一致"),
        BurnRangeMode.Custom => Loc.L("自定义"),
        _ => Loc.L("与视频一致"),
    };

    /// <summary>The subtitles' span — earliest start (floored at 0) to latest end (capped at the video's
    /// duration when known). Null when no cue has a positive length or the span is empty.</summary>
    public static BurnTimeRange? ForCues(IEnumerable<(double Start, double End)> cues, double videoDuration)
    {
        var c = cues.Where(x => x.End > x.Start).ToList();
        if (c.Count == 0) return null;
        var start = Math.Max(0, c.Min(x => x.Start));
        var end = c.Max(x => x.End);
        if (videoDuration > 0) end = Math.Min(end, videoDuration);
        // A span made empty by capping at the duration, for example cues that all start after the
        // video ends, yields null.
        return end > start ? new BurnTimeRange(start, end) : null;
    }

    /// <summary>A cut that changes nothing — floored at 0 and reaching the file's end within half a
    /// millisecond — is no cut at all (null).</summary>
    public static BurnTimeRange? Normalize(BurnTimeRange? range, double videoDuration)
    {
        if (range == null) return null;
        var end = videoDuration > 0 ? Math.Min(range.End, videoDuration) : range.End;
        var start = Math.Max(0, range.Start);
        // This tolerance is half a millisecond, which matches what Format rounds to. For example,
        // a range of 0 to 119.9996 on a 120-second video counts as unchanged and comes back as
        // null. Without a known duration the range is always kept.
        if (start <= 0.0005 && videoDuration > 0 && end >= videoDuration - 0.0005) return null;
        return new BurnTimeRange(start, end);
    }

    // Rounded to whole milliseconds first, so no field can carry over into the next.
    public static string Format(double seconds)
    {
        // Negative input is clamped to 0. For example, 3725.0006 becomes 3725001 ms, which formats
        // as 01:02:05.001. Hours are not wrapped at 24.
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        return $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1000 % 60:00}.{ms % 1000:000}";
    }

    /// <summary>Accepts SS, MM:SS or H:MM:SS, with an optional fraction (point or comma) on the last field.
    /// Leading fields must be whole numbers, and every field after the first must be below 60.</summary>
    public static double? Parse(string? text)
    {
        // A null, empty or blank string means no time and returns null, not zero.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Replace(',', '.').Split(':');
        if (parts.Length > 3) return null;
        double total = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            // AllowDecimalPoint excludes signs and exponents. This check also rejects empty fields
            // such as "1::2" or a trailing colon.
            if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var part) || part < 0) return null;
            // The leading fields must be whole numbers. Every field after the first must also be
            // below 60, but the first field (hours, or minutes in MM:SS) has no upper bound. For
            // example, "90:00" is 5400 seconds.
            if (i < parts.Length - 1 && (part != Math.Floor(part) || (i > 0 && part >= 60))) return null;
            // The last field may carry a fraction, but once there is more than one field it must
            // stay below 60. A lone SS such as "75.5" is accepted as 75.5 seconds.
            if (i == parts.Length - 1 && parts.Length > 1 && part >= 60) return null;
            total = total * 60 + part;
        }
        return total;
    }
}

/// <summary>Rotation choices in degrees and the FFmpeg filter for each: 90 is transpose=clock, 180 flips
/// both axes, 270 is transpose=cclock.</summary>
public static class BurnRotation
{
    public static IReadOnlyList<int> All { get; } = new[] { 0, 90, 180, 270 };

    /// <summary>
    /// Any angle outside 0, 90, 180 and 270, including negative values or 360, becomes 0 rather
    /// than being reduced modulo 360.
    /// </summary>
    public static int Normalize(int degrees) => All.Contains(degrees) ? degrees : 0;

    /// <summary>
    /// A quarter turn swaps width and height, so any size math that follows has to use the swapped
    /// values.
    /// </summary>
    public static bool SwapsAxes(int degrees) => degrees == 90 || degrees == 270;

    /// <summary>
    /// 0 and any unknown angle give null, which means no rotation filter at all.
    /// </summary>
    public static string? Filter(int degrees) => degrees switch
    {
        90 => "transpose=clock",
        180 => "hflip,vflip",
        270 => "transpose=cclock",
        _ => null,
    };
}

/// <summary>A logo picture or a line of text laid over the finished frame. ImagePath wins over Text when both
/// are set.</summary>
public sealed record BurnWatermark(string? ImagePath, string? Text, WatermarkPosition Position, int SizePercent, int OpacityPercent)
{
    public const int MinSize = 1;
    public const int MaxSize = 50;
    // Share of the finished width, for an image logo.
    public const int DefaultImageSize = 15;
    // Text scales with the frame's *height* instead, which is why its default reads smaller than an
    // image logo's.
    public const int DefaultTextSize = 5;
    public const int DefaultOpacity = 60;

    public bool IsImage => !string.IsNullOrWhiteSpace(ImagePath);
    /// <summary>
    /// A path consisting only of whitespace counts as no image, so any non-blank text is used
    /// instead.
    /// </summary>
    public bool IsText => !IsImage && !string.IsNullOrWhiteSpace(Text);

    public static string PositionName(WatermarkPosition p) => p switch
    {
        WatermarkPosition.TopLeft => Loc.L("左上"),
        WatermarkPosition.TopRight => Loc.L("右上"),
        WatermarkPosition.BottomLeft => Loc.L("左下"),
        WatermarkPosition.Center => Loc.L("居中"),
        _ => Loc.L("右下"),
    };

    public static IReadOnlyList<WatermarkPosition> Positions { get; } = new[] { WatermarkPosition.TopLeft, WatermarkPosition.TopRight, WatermarkPosition.BottomLeft, WatermarkPosition.BottomRight, WatermarkPosition.Center };

    /// <summary>Gap from the chosen frame edge(s): 3% of the smaller edge, at least 4 — used both for an
    /// image logo's overlay position and a text watermark's ASS margins, so both kinds keep the same gap.</summary>
    public static int Margin(int width, int height) => Math.Max(4, (int)Math.Round(Math.Min(width, height) * 0.03));

    /// <summary>Sized to the finished frame's width: SizePercent is the logo's width as a share of it,
    /// and the height follows the logo's own aspect.</summary>
    public string ImageFilter(int frameWidth)
    {
        // Rounded down to an even width, at least 2.
        var width = Math.Max(2, (int)Math.Round(frameWidth * Math.Clamp(SizePercent, MinSize, MaxSize) / 100.0) / 2 * 2);
        // The opacity becomes a 0-1 factor with up to three decimals, such as 0.6, written with
        // the invariant culture so a comma decimal never reaches the filter.
        var alpha = (Math.Clamp(OpacityPercent, 0, 100) / 100.0).ToString("0.###", CultureInfo.InvariantCulture);
        // Converted to RGBA so colorchannelmixer can scale the alpha channel by the opacity.
        return $"format=rgba,scale={width}:-1,colorchannelmixer=aa={alpha}";
    }

    // Corners are inset by Margin; Center ignores it.
    public string OverlayPosition(int frameWidth, int frameHeight)
    {
        var margin = Margin(frameWidth, frameHeight);
        // Any position not listed here, including BottomRight, falls to the bottom-right corner.
        return Position switch
        {
            WatermarkPosition.TopLeft => $"x={margin}:y={margin}",
            WatermarkPosition.TopRight => $"x=main_w-overlay_w-{margin}:y={margin}",
            WatermarkPosition.BottomLeft => $"x={margin}:y=main_h-overlay_h-{margin}",
            WatermarkPosition.Center => "x=(main_w-overlay_w)/2:y=(main_h-overlay_h)/2",
            _ => $"x=main_w-overlay_w-{margin}:y=main_h-overlay_h-{margin}",
        };
    }

    /// <summary>SizePercent here is of the video's height: the font size is that share of PlayResY (at least 8).
    /// The whole text is a single Dialogue line lasting 99 hours, in a style whose alignment and margins put it
    /// at the chosen position, with the opacity carried in every colour's alpha. PlayResX/PlayResY should be
    /// the real output frame size so the renderer does not rescale the font.</summary>
    public string BuildTextAss(int playResX, int playResY, string assFontName)
    {
        var inv = CultureInfo.InvariantCulture;
        // For example, 5% of a PlayResY of 1080 gives a font size of 54, while a 120-pixel-high
        // frame would give 6 and so is raised to the minimum of 8.
        var fontSize = Math.Max(8, playResY * Math.Clamp(SizePercent, MinSize, MaxSize) / 100.0);
        // ASS alpha runs backward from %: 00 = fully opaque, FF = transparent.
        var alphaByte = (int)Math.Round(255 * (1 - Math.Clamp(OpacityPercent, 0, 100) / 100.0));
        var alphaHex = alphaByte.ToString("X2");
        // Same gap from the edges as an image logo gets.
        var margin = Margin(playResX, playResY);
        // The outline is one eighteenth of the font size but never thinner than 1. For example, a
        // 54 font gets a 3-pixel outline.
        var outlineWidth = Math.Max(1.0, fontSize / 18.0);
        // Carriage returns are dropped and each line is escaped before the lines are joined with
        // the ASS hard break \N. For example, "a\r\nb" becomes a, \N and b, with nothing in
        // between.
        var escapedText = string.Join("\\N", (Text ?? "").Replace("\r", "").Split('\n').Select(SubtitleAssBuilder.Escape));
        return new StringBuilder()
            .Append("[Script Info]\nScriptType: v4.00+\nPlayResX: ").Append(playResX).Append("\nPlayResY: ").Append(playResY).Append("\nWrapStyle: 2\nScaledBorderAndShadow: yes\nYCbCr Matrix: None\n\n")
            .Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n")
            .Append("Style: Watermark,").Append(assFontName).Append(',').Append(fontSize.ToString("0.##", inv)).Append(",&H").Append(alphaHex).Append("FFFFFF,&H").Append(alphaHex).Append("FFFFFF,&H").Append(alphaHex).Append("000000,&H").Append(alphaHex).Append("000000,0,0,0,0,100,100,0,0,1,").Append(outlineWidth.ToString("0.##", inv)).Append(",0,").Append(Position switch { WatermarkPosition.TopLeft => 7, WatermarkPosition.TopRight => 9, WatermarkPosition.BottomLeft => 1, WatermarkPosition.Center => 5, _ => 3 }).Append(',').Append(margin).Append(',').Append(margin).Append(',').Append(margin).Append(",1\n\n")
            .Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n")
            .Append("Dialogue: 0,0:00:00.00,99:00:00.00,Watermark,,0,0,0,,").Append(escapedText).Append('\n')
            .ToString();
    }
}
