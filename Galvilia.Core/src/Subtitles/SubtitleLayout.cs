/*
 * Maps the two layout densities to a stored key, a display name and one of two fixed metric sets.
 * Key and Parse are inverse for Compact and Roomy, and Other switches between them.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

public static class SubtitleLayoutDensities
{
    public const SubtitleLayoutDensity Fallback = SubtitleLayoutDensity.Roomy;

    /// <summary>
    /// Throws for any value besides the two, such as an integer cast to the enum.
    /// </summary>
    public static string Key(SubtitleLayoutDensity d) => d switch
    {
        SubtitleLayoutDensity.Compact => "compact",
        SubtitleLayoutDensity.Roomy => "roomy",
        _ => throw new ArgumentOutOfRangeException(nameof(d)),
    };

    /// <summary>
    /// Matching is exact, so "Compact" or an unknown key yields null rather than a density.
    /// </summary>
    public static SubtitleLayoutDensity? Parse(string key) => key switch
    {
        "compact" => SubtitleLayoutDensity.Compact,
        "roomy" => SubtitleLayoutDensity.Roomy,
        _ => null,
    };

    /// <summary>
    /// Unlike Key, every non-Compact value falls through to the Roomy name instead of throwing;
    /// Other and Metrics likewise treat any value other than the one they test as the other
    /// density.
    /// </summary>
    public static string DisplayName(SubtitleLayoutDensity d) => d switch
    {
        SubtitleLayoutDensity.Compact => Loc.L("紧凑"),
        _ => Loc.L("舒展"),
    };

    public static SubtitleLayoutDensity Other(SubtitleLayoutDensity d) =>
        d == SubtitleLayoutDensity.Roomy ? SubtitleLayoutDensity.Compact : SubtitleLayoutDensity.Roomy;

    public static SubtitleLayoutMetrics Metrics(SubtitleLayoutDensity d) =>
        d == SubtitleLayoutDensity.Compact ? SubtitleLayoutMetrics.Compact : SubtitleLayoutMetrics.Roomy;
}

/// <summary>
/// 字幕列表的排版参数：字号、间距与隔行底色，分「紧凑」和「舒展」两档。
///
/// 只描述<b>排版</b>，不描述任何具体语言。
/// </summary>
public sealed record SubtitleLayoutMetrics
{
    /// <summary>
    /// Shared instances; properties are init-only, so a variant made with a with-expression leaves
    /// these untouched.
    /// </summary>
    public static SubtitleLayoutMetrics Compact { get; } = new()
    {
        RowBodyFont = 12,
        RowTranslatedFont = 11.5,
        RowMetaFont = 10.5,
        HeaderFont = 10.5,
        RowVerticalPadding = 6,
        RowHorizontalPadding = 10,
        RowTextSpacing = 4,
        AlternateRowOpacity = 0.03,
        ControlLabelFont = 11.5,
        HintFont = 10.5,
        CommandFont = 11.5,
        PanelPadding = 12,
    };

    /// <summary>
    /// Every value is larger than in Compact, e.g. body font 12 to 13.5 and panel padding 12 to 14.
    /// </summary>
    public static SubtitleLayoutMetrics Roomy { get; } = new()
    {
        RowBodyFont = 13.5,
        RowTranslatedFont = 12.5,
        RowMetaFont = 11.5,
        HeaderFont = 11.5,
        RowVerticalPadding = 9,
        RowHorizontalPadding = 14,
        RowTextSpacing = 5,
        AlternateRowOpacity = 0.045,
        ControlLabelFont = 12.5,
        HintFont = 11,
        CommandFont = 12.5,
        PanelPadding = 14,
    };

    /// <summary>
    /// All twelve properties are required, so an object initializer must set each one.
    /// </summary>
    public required double RowBodyFont { get; init; }
    public required double RowTranslatedFont { get; init; }
    public required double RowMetaFont { get; init; }
    public required double HeaderFont { get; init; }

    // 间距：每一行的纵向与横向内边距，以及行内文字之间的间距。
    public required double RowVerticalPadding { get; init; }
    public required double RowHorizontalPadding { get; init; }
    public required double RowTextSpacing { get; init; }
    // 隔行底色的不透明度。
    public required double AlternateRowOpacity { get; init; }

    public required double ControlLabelFont { get; init; }
    public required double HintFont { get; init; }
    public required double CommandFont { get; init; }

    public required double PanelPadding { get; init; }
}
