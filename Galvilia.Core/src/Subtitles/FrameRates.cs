using System.Globalization;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>帧率换算：字幕按原帧率打的时间轴，换到目标帧率的视频上。</summary>
public static class FrameRates
{
    public const double MinFps = 1;
    public const double MaxFps = 240;

    public static IReadOnlyList<FrameRatePreset> All { get; } =
        [FrameRatePreset.Fps23976, FrameRatePreset.Fps25, FrameRatePreset.Custom];

    public static string DisplayName(FrameRatePreset preset) => preset switch
    {
        FrameRatePreset.Fps23976 => "23.976",
        FrameRatePreset.Fps25 => "25",
        _ => Loc.L("自定义"),
    };

    /// <summary>The exact rate of a preset; 23.976 is the NTSC film rate 24000/1001.</summary>
    public static double Fps(FrameRatePreset preset) => preset switch
    {
        FrameRatePreset.Fps23976 => 24000.0 / 1001,
        FrameRatePreset.Fps25 => 25,
        _ => throw new ArgumentOutOfRangeException(nameof(preset)),
    };

    /// <summary>A typed rate ("29.97", "29,97" or "30000/1001"); null outside 1–240 or unreadable.</summary>
    public static double? ParseCustom(string? text)
    {
        var s = (text ?? "").Trim().Replace(',', '.');
        var parts = s.Split('/');
        double fps;
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) && den != 0)
            fps = num / den;
        else if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out fps))
            return null;
        return fps is >= MinFps and <= MaxFps ? fps : null;
    }

    /// <summary>
    /// The factor every time is multiplied by: a cue at frame N of the source stays at frame N, so
    /// 25 → 23.976 stretches times by 25 / 23.976.
    /// </summary>
    public static double Factor(double sourceFps, double targetFps) => sourceFps / targetFps;
}
