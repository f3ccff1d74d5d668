/*
 * Option tables and defaults for burn-in output size and bitrates. OutputHeight caps the source
 * height only when a positive limit is below it, and rounds that limit down to an even number:
 * source 1080 with cap 720 gives 720, cap 721 also gives 720, and source 480 with cap 720 or no
 * cap stays 480.
 */
namespace Galvilia.Core.Subtitles;

/// <summary>输出分辨率档（最大高度；原始 = null）。</summary>
public static class SubtitleBurnResolution
{
    /// <summary>档位列表（高度 null = 原始；档位里的“尺寸 P”本来就是字面量，不过本地化表）。</summary>
    public static IReadOnlyList<(string name, int? maxHeight)> Options =>
        new (string, int?)[] { (Localization.Loc.L("原始"), null), ("1080p", 1080), ("720p", 720), ("480p", 480) };

    /// <summary>目标尺寸：限高时按比例缩（保持偶数）。</summary>
    public static int OutputHeight(int sourceHeight, int? maxHeight)
        => maxHeight > 0 && sourceHeight > maxHeight.Value ? (maxHeight.Value / 2) * 2 : sourceHeight;
}

/// <summary>
/// AutoVideoKbps thresholds are inclusive lower bounds, so height 1079 falls to the 720 tier at
/// 5000 kbps and anything under 480 gets 1500.
/// </summary>
public static class BitrateModes
{
    /// <summary>自动档视频码率（kbps，按输出高度）。</summary>
    public static int AutoVideoKbps(int outputHeight) => outputHeight switch
    {
        >= 2160 => 20_000,
        >= 1440 => 12_000,
        >= 1080 => 8_000,
        >= 720 => 5_000,
        >= 480 => 2_500,
        _ => 1_500,
    };

    public const int AutoAudioKbps = 128;
    public const int MinVideoKbps = 150;
    public const int MaxVideoKbps = 100_000;
    public const int MinAudioKbps = 32;
    public const int MaxAudioKbps = 512;

    /// <summary>
    /// Auto and any unlisted value show the automatic label.
    /// </summary>
    public static string DisplayName(BitrateMode m) => m switch
    {
        BitrateMode.Source => Localization.Loc.L("跟源一致"),
        BitrateMode.Custom => Localization.Loc.L("自定义"),
        _ => Localization.Loc.L("自动"),
    };

    /// <summary>模式列表（UI 直接用）。</summary>
    public static IReadOnlyList<BitrateMode> All { get; } =
        new[] { BitrateMode.Auto, BitrateMode.Source, BitrateMode.Custom };
}

/// <summary>封装作业（不可变）：SRT 文本封入容器。</summary>
public sealed record SubtitleMuxJob(string SrtText, string Container, bool FastStart, int CueCount);
