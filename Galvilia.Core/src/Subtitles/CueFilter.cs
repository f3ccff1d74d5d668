/*
 * Defines the folder tabs of the subtitle list, each with a localized label and a test on a single
 * cue. The issues tab cannot be decided from one cue alone.
 */
namespace Galvilia.Core.Subtitles;

/// <summary>Folder-tab filter for the opened subtitle list.</summary>
public enum CueFilter
{
    All,
    Marked,
    Translated,
    Untranslated,
    /// <summary>
    /// Matches has no case for this value, so it returns true here, just as it does for All.
    /// </summary>
    WithIssues,
}

/// <summary>
/// DisplayName falls back to the enum name for any value outside the five defined members.
/// </summary>
public static class CueFilters
{
    /// <summary>Localized folder-tab label for a filter.</summary>
    public static string DisplayName(CueFilter f) => f switch
    {
        CueFilter.All          => Core.Localization.Loc.L("全部"),
        CueFilter.Marked       => Core.Localization.Loc.L("只看标记"),
        CueFilter.Translated   => Core.Localization.Loc.L("只看有译文"),
        CueFilter.Untranslated => Core.Localization.Loc.L("只看无译文"),
        CueFilter.WithIssues   => Core.Localization.Loc.L("只看有问题"),
        _                      => f.ToString(),
    };

    /// <summary>不含 WithIssues（需要时由验证器提供）。</summary>
    public static bool Matches(CueFilter f, SubtitleCue cue) => f switch
    {
        CueFilter.Marked       => cue.IsMarked,
        CueFilter.Translated   => cue.HasTranslation,
        CueFilter.Untranslated => !cue.HasTranslation,
        _                      => true,
    };

    /// <summary>
    /// Holds all five filters in declaration order.
    /// </summary>
    public static IReadOnlyList<CueFilter> All { get; } =
        [CueFilter.All, CueFilter.Marked, CueFilter.Translated, CueFilter.Untranslated,
         CueFilter.WithIssues];
}
