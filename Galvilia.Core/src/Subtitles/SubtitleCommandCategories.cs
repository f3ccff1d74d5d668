using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>The subtitle header's command strip, one thin band (<c>docs/ui-spec.md</c>).
/// A toolbar alternative to the row-oriented panel: one action at a time instead.</summary>
public enum SubtitleCommandCategory
{
    /// <summary>Undo, redo and format toggles - frequent, single-click.</summary>
    Edit,

    /// <summary>Misc, trim, clean, Shift, retime - everything that bends cue timing.</summary>
    Timeline,

    /// <summary>Style presets, font, size, alignment and margin.</summary>
    Style,

    /// <summary>Translate, remote transcribe and fetch - the engine-backed actions.</summary>
    Translate,
}

/// <summary>Category keys and labels. A key is the wire form: what <c>ui-state.json</c>
/// stores, independent of how the title or the enum is spelled.</summary>
public static class SubtitleCommandCategories
{
    /// <summary>
    /// Unknown enum values map to "edit", so Key always returns a string that Parse accepts.
    /// </summary>
    public static string Key(SubtitleCommandCategory c) => c switch
    {
        SubtitleCommandCategory.Timeline => "timeline",
        SubtitleCommandCategory.Style => "style",
        SubtitleCommandCategory.Translate => "translate",
        _ => "edit",
    };

    /// <summary>
    /// The match is exact and case-sensitive: "Edit" is treated as unknown and leaves the default
    /// in place.
    /// </summary>
    public static SubtitleCommandCategory? Parse(string key) => key switch
    {
        "edit" => SubtitleCommandCategory.Edit,
        "timeline" => SubtitleCommandCategory.Timeline,
        "style" => SubtitleCommandCategory.Style,
        "translate" => SubtitleCommandCategory.Translate,
        _ => null, // unknown: defaults, never a crash (cf. SubtitleLayoutDensities.Parse)
    };

    /// <summary>
    /// The Chinese literals are the lookup keys passed to Loc.L, not the text a user necessarily
    /// sees.
    /// </summary>
    public static string DisplayName(SubtitleCommandCategory c) => c switch
    {
        SubtitleCommandCategory.Timeline => Loc.L("时间轴"),
        SubtitleCommandCategory.Style => Loc.L("样式"),
        SubtitleCommandCategory.Translate => Loc.L("翻译"),
        _ => Loc.L("编辑"),
    };

    /// <summary>The tab order of the categories, and the 1..4 shortcut order.</summary>
    public static IReadOnlyList<SubtitleCommandCategory> All { get; } =
    [
        SubtitleCommandCategory.Edit,
        SubtitleCommandCategory.Timeline,
        SubtitleCommandCategory.Translate,
        SubtitleCommandCategory.Style,
    ];
}
