using System.Linq;
using Galvilia.Core.Encoders;
using Galvilia.Core.Localization;


namespace Galvilia.Core.Convert;

/// <summary>The target-resolution option list. Ordered high to low — the list order is
/// the UI order.</summary>
public static class ConvertResolution
{
    /// <summary>
    /// Each read builds a new list and localizes the first label again.
    /// </summary>
    public static IReadOnlyList<(string Text, int? Height)> Options =>
    [
        (Loc.L("原始分辨率"), null),
        ("2160p (4K)", 2160),
        ("1440p", 1440),
        ("1080p", 1080),
        ("720p", 720),
        ("480p", 480),
        ("360p", 360),
    ];

    /// <summary>Display label for a height; an unlisted height shows as `{n}p`,
    /// and a missing height falls back to the original-resolution label.</summary>
    public static string Label(int? height) =>
        Options.FirstOrDefault(o => o.Height == height).Text ??
        (height is { } h ? $"{h}p" : Loc.L("原始分辨率"));

    /// <summary>Whether the height is one of the listed options.</summary>
    public static bool IsSupported(int? height) => Options.Any(o => o.Height == height);

    /// <summary>Whether the requested height would upscale — a definite height greater
    /// than a known (positive) source height.</summary>
    public static bool IsUpscale(int? requested, int sourceHeight) =>
        requested is { } h && sourceHeight > 0 && h > sourceHeight;

    /// <summary>The fixed notice shown when a preset's target resolution would upscale.</summary>
    public static string UpscaleNotice => Loc.L("所选分辨率比源文件高，画面会被放大：尺寸变大，清晰度不会提高。");
}
