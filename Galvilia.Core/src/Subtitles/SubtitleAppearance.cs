using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// 烧录字幕的强调样式：每种样式是一项打包好的选择（填充 + 描边 + 阴影 / 底衬），
/// 不让用户直面颜色值 / 阴影深浅 / 背景不透明度。
/// </summary>
public enum SubtitleEmphasisStyle
{
    /// <summary>白字 + 黑色描边 + 阴影。</summary>
    WhiteShadow,

    /// <summary>黄字 + 黑色描边 + 阴影。</summary>
    YellowShadow,

    /// <summary>白字 + 半透明底衬。</summary>
    WhiteTranslucent,
}

/// <summary>强调样式的列表 / 反解 / 屏显辅助。</summary>
public static class SubtitleEmphasisStyles
{
    public static string DisplayName(SubtitleEmphasisStyle s) => s switch
    {
        SubtitleEmphasisStyle.YellowShadow => Loc.L("黄字黑影"),
        SubtitleEmphasisStyle.WhiteTranslucent => Loc.L("白字半透底"),
        _ => Loc.L("白字黑影"),
    };

    /// <summary>场景化一句话摘要，不复述颜色值。</summary>
    public static string Summary(SubtitleEmphasisStyle s) => s switch
    {
        SubtitleEmphasisStyle.YellowShadow => Loc.L("画面偏白时比白字清楚。"),
        SubtitleEmphasisStyle.WhiteTranslucent => Loc.L("画面杂乱、明暗变化大时最清楚。"),
        _ => Loc.L("大多数画面都能看清。"),
    };

    /// <summary>设置持久化用的稳定键。</summary>
    public static string Key(SubtitleEmphasisStyle s) => s switch
    {
        SubtitleEmphasisStyle.YellowShadow => "yellowShadow",
        SubtitleEmphasisStyle.WhiteTranslucent => "whiteTranslucent",
        _ => "whiteShadow",
    };

    public static SubtitleEmphasisStyle? Parse(string key) => key switch
    {
        "whiteShadow" => SubtitleEmphasisStyle.WhiteShadow,
        "yellowShadow" => SubtitleEmphasisStyle.YellowShadow,
        "whiteTranslucent" => SubtitleEmphasisStyle.WhiteTranslucent,
        _ => null,
    };

    /// <summary>是否画阴影（白字半透底不画）。</summary>
    public static bool HasShadow(SubtitleEmphasisStyle s) => s != SubtitleEmphasisStyle.WhiteTranslucent;

    /// <summary>是否带半透明底衬（白字半透底）。</summary>
    public static bool HasBackground(SubtitleEmphasisStyle s) =>
        s == SubtitleEmphasisStyle.WhiteTranslucent;

    // —— 各强调样式的 ASS Style 字段（SubtitleAssBuilder 用）———
    //
    // 颜色编码全部 &HAABBGGRR，AA=00 完全不透明。
    // - 白字黑影: &H00FFFFFF 主色 + &H26000000 描边 / 阴影
    // - 黄字黑影: &H0073EDFF 主色 + &H26000000 描边 / 阴影
    // - 白字半透底: &H00FFFFFF 主色 + &H8C000000 半透明底衬

    /// <summary>主文本色（不含逗号；全部 100% 不透明）。</summary>
    public static string PrimaryColour(SubtitleEmphasisStyle s) =>
        s == SubtitleEmphasisStyle.YellowShadow ? "&H0073EDFF" : "&H00FFFFFF";

    /// <summary>OutlineColour = 描边 / 阴影色；白字半透底时为半透明底衬色。</summary>
    public static string OutlineColour(SubtitleEmphasisStyle s) =>
        HasBackground(s) ? "&H8C000000" : "&H26000000";

    /// <summary>等同于 OutlineColour。</summary>
    public static string BackColour(SubtitleEmphasisStyle s) => OutlineColour(s);

    /// <summary>BorderStyle 字段（1 = 描边 + 阴影；3 = 不透明底框）。</summary>
    public static int BorderStyle(SubtitleEmphasisStyle s) => HasBackground(s) ? 3 : 1;

    /// <summary>描边宽度（按 em 像素比例；至少 1px，白字半透底至少 2px）。</summary>
    public static double Outline(SubtitleEmphasisStyle s, double emPx) =>
        HasBackground(s) ? System.Math.Max(2.0, emPx * 0.140) : System.Math.Max(1.0, emPx * 0.05);

    /// <summary>阴影偏移（按 em 像素比例；白字半透底为 0）。</summary>
    public static double Shadow(SubtitleEmphasisStyle s, double emPx) =>
        HasBackground(s) ? 0 : System.Math.Max(1.0, emPx * 0.03);

    /// <summary>所有可选的强调样式（默认在前）。</summary>
    public static IReadOnlyList<SubtitleEmphasisStyle> All { get; } =
        [SubtitleEmphasisStyle.WhiteShadow, SubtitleEmphasisStyle.YellowShadow, SubtitleEmphasisStyle.WhiteTranslucent];
}

// ---------------------------------------------------------------------------
// 值记录
// ---------------------------------------------------------------------------

/// <summary>
/// 用户选定的烧录字幕外观：字体、强调样式、字号、纵向位置与语言呈现。
/// </summary>
public sealed record SubtitleAppearance
{
    /// <summary>字号可调范围（pt），默认 28。</summary>
    public const double FontSizeMin = 12;
    public const double FontSizeMax = 60;
    public const double FontSizeDefault = 28;

    /// <summary>纵向位置（相对播放高度的比例）可调范围，默认 0.04。</summary>
    public const double PositionMin = 0.02;
    public const double PositionMax = 0.50;
    public const double PositionDefault = 0.04;

    /// <summary>字幕方框宽度占播放宽度的比例，左右边距各占余下的一半。</summary>
    public const double BoxWidthFraction = 0.9;

    /// <summary>第二行相对第一行的字号缩放与不透明度。</summary>
    public const double SecondLineScale = 0.85;
    public const double SecondLineOpacity = 0.9;

    /// <summary>字体键，默认 bundled。</summary>
    public string FontKey { get; init; } = "bundled";

    /// <summary>强调样式（见 <see cref="SubtitleEmphasisStyle"/>）。</summary>
    public SubtitleEmphasisStyle Emphasis { get; init; } = SubtitleEmphasisStyle.WhiteShadow;

    /// <summary>基准字号（pt），范围 12~60 / 默认 28。</summary>
    public double FontSize { get; init; } = FontSizeDefault;

    /// <summary>距底部的纵向位置（相对播放高度的比例），范围 0.02~0.50 / 默认 0.04。</summary>
    public double VerticalPosition { get; init; } = PositionDefault;

    /// <summary>
    /// 烧录什么语言呈现（默认双语 = <see cref="SubtitleExportMode.Bilingual"/>）。
    /// </summary>
    public SubtitleExportMode DisplayMode { get; init; } = SubtitleExportMode.Bilingual;

    /// <summary>字号输入统一收紧到 12~60 区间。</summary>
    public static double ClampFontSize(double v)
        => double.IsFinite(v) ? Math.Clamp(v, FontSizeMin, FontSizeMax) : FontSizeDefault;
    public static double ClampPosition(double v)
        => double.IsFinite(v) ? Math.Clamp(v, PositionMin, PositionMax) : PositionDefault;
}
