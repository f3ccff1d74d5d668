/*
 * Holds the conversion view model's observable settings and state as CommunityToolkit MVVM
 * source-generated properties. Each property's partial On...Changed hook passes the change on to
 * dependent computed properties, command refresh, settings handling and the size estimate. The
 * toolkit calls these hooks only when a new value differs from the old one. Most conversion
 * options go through SettingsChanged. Phase, encoder readiness, source and blocked text go through
 * RefreshCommands, so command availability follows them. Setting one property can cascade into
 * others, as when the trim toggle fills TrimEndText.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.App.Localization;
using Galvilia.Core;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Media;

namespace Galvilia.App.ViewModels;

public partial class ConvertViewModel : LocalizedObservable
{
    [ObservableProperty]
    private bool isPlayerMode;

    /// <summary>
    /// Player mode changes which panels are shown, so every visibility property derived from it is
    /// raised again for bindings.
    /// </summary>
    partial void OnIsPlayerModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowConvertChrome));
        OnPropertyChanged(nameof(ShowBatchList));
        OnPropertyChanged(nameof(ShowConvertEmpty));
        OnPropertyChanged(nameof(ShowPlayerEmpty));
    }

    [ObservableProperty]
    private ConvertPhase phase = ConvertPhase.NoFile;

    partial void OnPhaseChanged(ConvertPhase value) => RefreshCommands();

    [ObservableProperty]
    private bool encodersReady;

    partial void OnEncodersReadyChanged(bool value) => RefreshCommands();

    [ObservableProperty]
    private MediaInfo? source;

    /// <summary>
    /// A new source invalidates the trim range, audio track list, audio visibility and size
    /// estimate. Trim is reset first, so the estimate and command refresh that follow work from the
    /// new file's cleared range.
    /// </summary>
    partial void OnSourceChanged(MediaInfo? value)
    {
        ResetTrim();
        RebuildAudioTracks();
        RefreshAudioVisibility();
        UpdateEstimate();
        OnPropertyChanged(nameof(ShowTrim));
        RefreshCommands();
    }

    [ObservableProperty]
    private ConvertMode selectedMode = ConvertMode.Remux;

    partial void OnSelectedModeChanged(ConvertMode value)
    {
        OnPropertyChanged(nameof(IsRemux));
        OnPropertyChanged(nameof(IsReencode));
        OnPropertyChanged(nameof(IsAudioOnly));
        OnPropertyChanged(nameof(IsCustomAudio));
        OnPropertyChanged(nameof(ShowTrim));
        RefreshAudioVisibility();
        SettingsChanged();
        ReportEncoderForPreset(false);
        // Skipped while applyingSettings is set, so a bulk settings load does not start a keyframe
        // probe on this change.
        if (!applyingSettings) ProbeKeyframe();
    }

    [ObservableProperty]
    private string remuxContainer = "mkv";

    partial void OnRemuxContainerChanged(string value)
    {
        OnPropertyChanged(nameof(ShowFastStart));
        SettingsChanged();
    }

    [ObservableProperty]
    private RemuxAudioPolicy remuxAudioPolicy = RemuxAudioPolicy.All;

    partial void OnRemuxAudioPolicyChanged(RemuxAudioPolicy value)
    {
        OnPropertyChanged(nameof(IsCustomAudio));
        SettingsChanged();
    }

    [ObservableProperty]
    private string? blockedText;

    partial void OnBlockedTextChanged(string? value) => RefreshCommands();

    [ObservableProperty]
    private VideoCodec videoCodec = VideoCodec.Hevc;

    partial void OnVideoCodecChanged(VideoCodec value)
    {
        SettingsChanged();
        ReportEncoderForPreset(false);
    }

    [ObservableProperty]
    private int targetHeightChoice = 1080;

    partial void OnTargetHeightChoiceChanged(int value) => SettingsChanged();

    [ObservableProperty]
    private ReencodeTargetMode targetMode = ReencodeTargetMode.Ratio;

    partial void OnTargetModeChanged(ReencodeTargetMode value)
    {
        OnPropertyChanged(nameof(IsRatioTarget));
        OnPropertyChanged(nameof(IsCapTarget));
        OnPropertyChanged(nameof(IsManualTarget));
        OnPropertyChanged(nameof(BatchTargetHint));
        SettingsChanged();
    }

    [ObservableProperty]
    private int ratioPercent = 50;

    partial void OnRatioPercentChanged(int value)
    {
        OnPropertyChanged(nameof(RatioLabel));
        SettingsChanged();
    }

    [ObservableProperty]
    private string capMBText = "10";

    partial void OnCapMBTextChanged(string value)
    {
        // Only text that ParsePositive accepts updates lastCapMB, so an empty or non-positive box
        // mid-edit leaves the last good cap in place.
        if (ParsePositive(value) is { } mb) lastCapMB = mb;
        SettingsChanged();
    }

    [ObservableProperty]
    private string manualKbpsText = "2000";

    partial void OnManualKbpsTextChanged(string value)
    {
        // Values above int.MaxValue are ignored rather than cast. Accepted values are rounded to
        // whole kbps, so a parsed 1500.6 is stored as 1501.
        if (ParsePositive(value) is { } kbps && kbps <= int.MaxValue)
            lastManualKbps = (int)Math.Round(kbps);
        SettingsChanged();
    }

    [ObservableProperty]
    private bool trimEnabled;

    partial void OnTrimEnabledChanged(bool value)
    {
        // Enabling trim with a blank end fills in the full source duration, so the range starts as
        // the whole file. This assignment runs OnTrimEndTextChanged before the keyframe probe
        // below.
        if (value && string.IsNullOrWhiteSpace(TrimEndText) && Source is not null)
            TrimEndText = Timecode.Format(Source.DurationSeconds);
        ProbeKeyframe();
    }

    [ObservableProperty]
    private string trimStartText = "00:00:00";

    partial void OnTrimStartTextChanged(string value) => ProbeKeyframe();

    [ObservableProperty]
    private string trimEndText = "";

    /// <summary>
    /// Unlike the start, an end change does not call ProbeKeyframe. Only the trim status and
    /// estimate are refreshed.
    /// </summary>
    partial void OnTrimEndTextChanged(string value)
    {
        UpdateTrimStatus(false);
        UpdateEstimate();
    }

    [ObservableProperty]
    private TrimStatusKind trimStatusKind;

    partial void OnTrimStatusKindChanged(TrimStatusKind value)
    {
        OnPropertyChanged(nameof(TrimStatusBrush));
        OnPropertyChanged(nameof(TrimStatusBackground));
    }

    [ObservableProperty]
    private bool canUsePlayhead;

    /// <summary>
    /// Both playhead commands are told to re-query whether they can run whenever this flag flips.
    /// </summary>
    partial void OnCanUsePlayheadChanged(bool value)
    {
        UsePlayheadForStartCommand.NotifyCanExecuteChanged();
        UsePlayheadForEndCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private AudioPick audioPick = AudioPick.Ordinal;

    partial void OnAudioPickChanged(AudioPick value)
    {
        // Switching to explicit selection calls EnsureExplicitAudio before visibility and settings
        // are refreshed, since explicitAudioIndex may still hold its -1 starting value.
        if (value == AudioPick.Explicit) EnsureExplicitAudio();
        RefreshAudioVisibility();
        SettingsChanged();
    }

    [ObservableProperty]
    private int audioOrdinal;

    partial void OnAudioOrdinalChanged(int value) => SettingsChanged();

    [ObservableProperty]
    private int explicitAudioIndex = -1;

    partial void OnExplicitAudioIndexChanged(int value) => SettingsChanged();

    [ObservableProperty]
    private AudioExportFormat audioFormat = AudioExportFormat.Aac;

    partial void OnAudioFormatChanged(AudioExportFormat value)
    {
        SyncAudioFormatRows();
        SettingsChanged();
    }

    [ObservableProperty]
    private bool fastStartEnabled;

    /// <summary>
    /// Fast start is written straight to the store rather than through SettingsChanged, and the
    /// estimate is then recomputed.
    /// </summary>
    partial void OnFastStartEnabledChanged(bool value)
    {
        store.SetFastStart(value);
        UpdateEstimate();
    }

    [ObservableProperty]
    private CompletionAction completionAction = CompletionAction.None;

    /// <summary>
    /// Like fast start, the completion action is saved to the store directly instead of through
    /// SettingsChanged.
    /// </summary>
    partial void OnCompletionActionChanged(CompletionAction value) => store.SetCompletionAction(value);

    [ObservableProperty]
    private bool infoDetailed;

    partial void OnInfoDetailedChanged(bool value)
    {
        OnPropertyChanged(nameof(InfoToggleText));
        ShowFocused();
    }

    [ObservableProperty]
    private string resultTitle = "";

    partial void OnResultTitleChanged(string value) => UpdateStatusLine();

    [ObservableProperty]
    private string resultDetail = "";

    partial void OnResultDetailChanged(string value) => OnPropertyChanged(nameof(HasDetail));

    [ObservableProperty]
    private bool isQueuePanelOpen;

    partial void OnIsQueuePanelOpenChanged(bool value)
    {
        // Opening the queue panel marks the queue as viewed. Closing it does nothing.
        if (value) Queue.MarkViewed();
    }
}
