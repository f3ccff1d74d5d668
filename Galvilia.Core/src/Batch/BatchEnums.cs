namespace Galvilia.Core.Batch;

/// <summary>Where one batch file stands.</summary>
public enum BatchStage
{
    SubtitleReady,
    NoSubtitle,
    Preparing,
    Prepared,
    Burning,
    Done,
    Failed,
}

/// <summary>The two phases of a run: subtitle files first, then the burned videos.</summary>
public enum BatchRunPhase
{
    Prepare,
    Burn,
}

public enum BatchScanState
{
    Idle,
    Scanning,
    Ready,
    Failed,
}

public enum BatchNoteTone
{
    Neutral,
    Warning,
    Danger,
}

/// <summary>Batch card panel layout; stored as the keys of <see cref="BatchPanelLayouts"/>.</summary>
public enum BatchPanelLayout
{
    Step,
    Classic,
}

/// <summary>A square frame counts as Landscape.</summary>
public enum VideoOrientation
{
    Landscape,
    Portrait,
}

// The enums below are persisted by name (BatchSessionStore).

public enum BatchSplitTiming
{
    BeforeTranslation,
    AfterTranslation,
}

public enum BatchOutputContainer
{
    Mp4,
    FollowSource,
}

public enum BatchNamingStyle
{
    ChineseSuffix,
    LanguageTag,
}

public enum BatchOutputLocation
{
    Subfolder,
    SourceFolder,
}

public enum BatchVideoQuality
{
    High,
    Balanced,
    Small,
}

/// <summary>Auto takes the sibling .srt first, then the embedded track.</summary>
public enum BatchSourcePreference
{
    Auto,
    PreferEmbedded,
}

public enum BatchProcessingOrder
{
    AsAdded,
    ShortestFirst,
}
