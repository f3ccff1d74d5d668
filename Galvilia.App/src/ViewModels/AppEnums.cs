namespace Galvilia.App.ViewModels;

/// <summary>The tool the main window shows.</summary>
public enum AppMode { Convert, Subtitles, BatchSubtitles, Player }

/// <summary>Where the convert panel stands: nothing selected, reading, ready to start, or a finished run's result.</summary>
public enum ConvertPhase { NoFile, Probing, Ready, Succeeded, Failed, Cancelled }

/// <summary>What the trim status line says about the typed range and the keyframe it snaps to.</summary>
public enum TrimStatusKind { None, Invalid, Danger, Probing, Exact, Drift }

/// <summary>The tone of the subtitle page's notice.</summary>
public enum NoticeKind { Info, Error }

/// <summary>Which column edge a cue-list header thumb drags (the thumbs' <c>Tag</c>).</summary>
public enum ColumnResizeKind { TimeRight, ContentRight, CharCountRight, ActionLeft }
