namespace Galvilia.Core.Subtitles;

/// <summary>Which lines an export, burn or preview writes. Persisted by name (BatchSessionStore).</summary>
public enum SubtitleExportMode
{
    OriginalOnly,
    TranslatedOnly,
    Bilingual,
    BilingualTranslatedFirst,
}

/// <summary>How much punctuation the displayed and exported text keeps.</summary>
public enum PunctuationDisplay
{
    Show,
    HideTrailing,
    HideAll,
}

/// <summary>Quality-check findings on one cue; several can hold at once.</summary>
[Flags]
public enum CueIssue
{
    None = 0,
    Overlap = 1,
    TooShort = 2,
    TooFast = 4,
    TooLong = 8,
    Invalid = 16,
}

/// <summary>Column the cue table is ordered by; Time keeps the list order.</summary>
public enum CueSortColumn
{
    Time,
    CharCount,
    CharsPerSecond,
}

/// <summary>Which text the character and CPS columns measure.</summary>
public enum CueTextBasis
{
    Source,
    Translated,
}

/// <summary>What a <see cref="SubtitleDocument.Changed"/> notification covers.</summary>
[Flags]
public enum DocumentChange
{
    Cues = 1,
    Selection = 2,
    Source = 4,
    View = 8,
    Threshold = 16,
}

/// <summary>Which lines find/replace searches; AllLines searches both.</summary>
public enum FindReplaceScope
{
    AllLines,
    Original,
    Translated,
}

/// <summary>One find hit: the cue and whether it lies in the translated line.</summary>
public sealed record FindReplaceMatch(Guid CueId, bool InTranslated);

/// <summary>Which cues a time shift moves.</summary>
public enum TimeShiftTarget
{
    Selected,
    CurrentAndAfter,
    All,
    BetweenMarks,
}

/// <summary>Outcome of a timeline fix: cues whose end moved, and cues left alone because no span would remain.</summary>
public sealed record TimelineFixResult(int Changed, int Skipped)
{
    public bool IsNoOp => Changed == 0 && Skipped == 0;
}

/// <summary>Frame-rate choices of the fps conversion.</summary>
public enum FrameRatePreset
{
    Fps23976,
    Fps25,
    Custom,
}

/// <summary>Row density of the subtitle table; stored as "compact"/"roomy".</summary>
public enum SubtitleLayoutDensity
{
    Compact,
    Roomy,
}

/// <summary>State of a <see cref="LiveTranscript"/>; a new one is Running.</summary>
public enum LiveTranscriptState
{
    Running = 0,
    Succeeded,
    Cancelled,
    Failed,
}

/// <summary>How a burn picks its video or audio bitrate.</summary>
public enum BitrateMode
{
    Auto,
    Source,
    Custom,
}

/// <summary>Burn encoder family. Stored as a number (BurnSettingsStore).</summary>
public enum BurnEncoderKind
{
    Gpu = 0,
    Cpu = 1,
    X264 = 2,
}

/// <summary>Burn rate control. Stored as a number (BurnSettingsStore).</summary>
public enum BurnRateControl
{
    Quality = 0,
    Bitrate = 1,
    TwoPass = 2,
}

/// <summary>Which span of the video a burn keeps; Video is the whole video.</summary>
public enum BurnRangeMode
{
    Video,
    Subtitles,
    Custom,
}

/// <summary>Where a watermark sits. Stored as a number (BurnSettingsStore).</summary>
public enum WatermarkPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Center,
}
