/*
 * Backs a media conversion screen. It holds the imported file list, the current selection and the
 * chosen conversion mode (remux, re-encode or audio only), and derives from these the visibility
 * flags, button texts and start readiness that the view binds to. Queue progress text is read live
 * from Queue.RunProgress, with an owner-supplied callback adding a count of files still being
 * written. Localized messages are kept as LocText and rebuilt into strings in OnLanguageChanged,
 * so a language switch refreshes text that is already on screen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Import;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;

namespace Galvilia.App.ViewModels;

public partial class ConvertViewModel : LocalizedObservable
{
    [ObservableProperty] MediaItemViewModel? focused;
    [ObservableProperty] string? searchText;
    [ObservableProperty] bool includeSubfolders;
    [ObservableProperty] bool isScanning;
    [ObservableProperty] string encoderStatus;

    Galvilia.Core.Ffmpeg.FfmpegPaths? paths;
    EncoderProbeResult? encoders;
    /// <summary>
    /// Passed back to ReportEncoderForPreset on a language change, so the re-rendered encoder
    /// report keeps saying whether the probe came from cache.
    /// </summary>
    bool encodersFromCache;

    /// <summary>
    /// Each shown string is rebuilt from its stored LocText, and the Render/Update helpers are
    /// called again. The encoder report is skipped until an encoder probe has produced results,
    /// because ReportEncoderForPreset reads those results.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (encoderStatusText is { } status) EncoderStatus = (string)status;
        RenderResult();
        if (enqueuedText is { } enqueued) EnqueuedMessage = (string)enqueued;
        if (encoders is not null) ReportEncoderForPreset(encodersFromCache);
        UpdateEstimate();
        ShowFocused();
        UpdateAudioFormatRows();
        UpdateTrimStatus(false);
        RebuildPresetChips();
        UpdateStatusLine();
    }

    public IReadOnlyList<Choice<ConvertMode>> Modes { get; }
    public IReadOnlyList<Choice<string>> RemuxContainers { get; }
    /// <summary>
    /// Custom is dropped in batch mode, matching IsCustomAudio, which needs a single file. A new
    /// filtered list is built on every read.
    /// </summary>
    public IReadOnlyList<Choice<RemuxAudioPolicy>> RemuxAudioPolicies
        => IsMulti
            ? [.. AllAudioPolicies.Where(p => p.Value != RemuxAudioPolicy.Custom)]
            : AllAudioPolicies;
    public ObservableCollection<AudioTrackChoice> AudioTracks { get; }
    public IReadOnlyList<Choice<int>> Resolutions { get; }
    public IReadOnlyList<Choice<ReencodeTargetMode>> TargetModes { get; }
    /// <summary>
    /// Picking an audio track by index only makes sense for one file, so Explicit is hidden in batch
    /// mode, matching ShowExplicitAudio.
    /// </summary>
    public IReadOnlyList<Choice<AudioPick>> AudioPicks
        => IsMulti
            ? [.. AllAudioPicks.Where(p => p.Value != AudioPick.Explicit)]
            : AllAudioPicks;
    public IReadOnlyList<Choice<int>> AudioOrdinals { get; }
    public ObservableCollection<Choice<int>> ExplicitAudioChoices { get; }
    public ObservableCollection<AudioFormatChoice> AudioFormats { get; }
    public IReadOnlyList<Choice<CompletionAction>> CompletionActionChoices { get; }
    public ObservableCollection<NamedPanelPreset> PresetChips { get; }

    CancellationTokenSource? keyframeCts;

    CancellationTokenSource? scanCts;

    [ObservableProperty] string? sourceSummary;
    [ObservableProperty] string? sourceFileName;
    [ObservableProperty] string? sourceDetail;
    [ObservableProperty] RemuxPlan? remuxPlan;
    [ObservableProperty] string? estimateText;
    [ObservableProperty] string? riskText;
    [ObservableProperty] string? outputDirectory;

    double lastCapMB;
    int lastManualKbps;
    [ObservableProperty] string? qualityRiskText;
    [ObservableProperty] string? qualityNoteText;
    [ObservableProperty] string? reencodeNotes;
    [ObservableProperty] bool hevcAvailable;

    [ObservableProperty] string? infoSimpleText;
    [ObservableProperty] IReadOnlyList<InfoRow>? infoRows;

    [ObservableProperty] string? enqueuedMessage;
    /// <summary>
    /// The source LocText behind EnqueuedMessage, kept so OnLanguageChanged can re-render the
    /// message in the new language.
    /// </summary>
    LocText? enqueuedText;

    LocText? encoderStatusText;
    [ObservableProperty] string? resultMessage;
    [ObservableProperty] string? outputPath;
    [ObservableProperty] string? logPath;
    (LocText Title, LocText Message, LocText Detail)? resultTexts;
    LocText? keyframeFailure;
    readonly List<(string Name, LocText Message, string Detail)> importFailures = [];
    readonly ConcurrencyGate probeGate;
    readonly ConcurrencyGate thumbGate;
    int importBatchSize;
    double? snappedStart;
    string? outputOverride;
    List<MediaItemViewModel> selected;
    readonly ConvertSettingsStore store;
    bool applyingSettings;

    public bool IsQueueRunning => Queue.IsActive;
    public bool HasQueueJobs => Queue.Jobs.Count > 0;

    public string QueueTotalLine => Queue.RunProgress is { } rp
        ? QueueText.TotalLine(rp) : "";

    /// <summary>
    /// RunProgress fractions lie between 0 and 1 and are scaled to percent for progress bars, so a
    /// Fraction of 0.42 gives 42. A null RunProgress gives 0 here and empty labels in the text
    /// properties.
    /// </summary>
    public double QueueTotalPercent => (Queue.RunProgress?.Fraction ?? 0) * 100;

    public string QueueTotalPercentText
        => QueueText.Percent(Queue.RunProgress?.Fraction ?? 0);

    public string QueueCurrentLabel => Queue.RunProgress is { } rp
        ? QueueText.CurrentLabel(rp) : "";

    public double QueueCurrentPercent
        => (Queue.RunProgress?.CurrentFraction ?? 0) * 100;

    public string QueueCurrentPercentText
        => QueueText.Percent(Queue.RunProgress?.CurrentFraction ?? 0);

    public string QueueAllLabel
    {
        get
        {
            if (Queue.RunProgress is not { } rp) return "";
            var label = QueueText.AllLabel(rp);
            // A null WatchPendingCount counts as zero, so no suffix is added. With 2 pending, the
            // label gets the localized "2 still being written" suffix.
            var pending = WatchPendingCount?.Invoke() ?? 0;
            return pending > 0
                ? label + Loc.Lf(" · 另有 {0} 个还在写入", pending)
                : label;
        }
    }

    public Func<int>? WatchPendingCount { get; set; }

    /// <summary>
    /// QueueAllLabel depends on an external callback that raises no change event, so the owner
    /// calls this to refresh the binding.
    /// </summary>
    public void NotifyQueueLabels() => OnPropertyChanged(nameof(QueueAllLabel));

    public Func<long?>? PlayheadTicks { get; set; }

    public bool HasSelection => selected.Count > 0;
    public bool IsMulti => selected.Count > 1;
    /// <summary>
    /// In batch mode, only the items counted by BatchReadyCount matter. For example, with 3
    /// selected, one skipped and one lacking Info, the count is 1 and starting is allowed. A single
    /// file also needs a loaded Source and a usable trim range.
    /// </summary>
    public bool CanStart =>
        EncodersReady && HasSelection && (IsMulti
            ? BlockedText == null
                && BatchReadyCount > 0
            : Source != null && BlockedText == null && TrimReady);
    public bool IsRemux => SelectedMode == ConvertMode.Remux;
    public bool IsReencode => SelectedMode == ConvertMode.Reencode;
    public bool IsAudioOnly => SelectedMode == ConvertMode.AudioOnly;
    public bool IsRatioTarget => TargetMode == ReencodeTargetMode.Ratio;
    public bool IsCapTarget => TargetMode == ReencodeTargetMode.CapMB;
    public bool IsManualTarget => TargetMode == ReencodeTargetMode.ManualKbps;
    public string RatioLabel => Loc.Lf("缩小到原始体积的 {0}%", RatioPercent);
    public string? BatchTargetHint => IsMulti
        ? (TargetMode == ReencodeTargetMode.CapMB ? Loc.L("每个文件各自不超过这个体积（不是整批合计）") : null)
        : null;
    public bool SingleHasNoAudio => IsAudioOnly && !IsMulti && Source is { HasAudio: false };
    public bool ShowAudioSettings => IsAudioOnly && !SingleHasNoAudio;
    /// <summary>
    /// In batch mode the pick row always shows. A single file shows it only when it has more than
    /// one audio stream, since one stream leaves nothing to choose.
    /// </summary>
    public bool ShowAudioPick => ShowAudioSettings && (IsMulti || (Source?.AudioStreams.Count() ?? 0) > 1);
    public bool ShowAudioOrdinal => ShowAudioPick && AudioPick == AudioPick.Ordinal;
    /// <summary>
    /// For example, a single file with two audio streams and AudioPick set to Explicit shows the
    /// explicit track list, while the same settings in batch mode hide it.
    /// </summary>
    public bool ShowExplicitAudio => ShowAudioPick && !IsMulti && AudioPick == AudioPick.Explicit;
    /// <summary>
    /// Re-encoding always offers fast start. Remuxing offers it only when the chosen container
    /// supports it, and audio-only never does.
    /// </summary>
    public bool ShowFastStart => SelectedMode switch
    {
        ConvertMode.Reencode => true,
        ConvertMode.Remux => FastStart.Supports(RemuxContainer),
        _ => false,
    };
    public bool HasOutputOverride => outputOverride != null;
    public bool IsCustomAudio => IsRemux && !IsMulti && RemuxAudioPolicy == RemuxAudioPolicy.Custom;
    public bool HasResult => Phase is ConvertPhase.Succeeded or ConvertPhase.Failed or ConvertPhase.Cancelled;
    public bool HasDetail => !string.IsNullOrWhiteSpace(ResultDetail);
    /// <summary>
    /// Trimming is offered only when remuxing one file that has video and a known positive
    /// duration.
    /// </summary>
    public bool ShowTrim => IsRemux && !IsMulti && Source is { HasVideo: true, DurationSeconds: > 0 };

    // A shown-but-blank range yields null and would start a whole-file copy.
    bool IsTrimActive => ShowTrim && TrimEnabled;
    /// <summary>
    /// When trimming is off or hidden, the file is ready as is. Otherwise EffectiveTrim must
    /// produce a range.
    /// </summary>
    bool TrimReady => !IsTrimActive
        || EffectiveTrim() != null;

    [ObservableProperty] string? trimStatusText;
    [ObservableProperty] string? trimHintText;

    [ObservableProperty] string? statusLineText;
    [ObservableProperty] StatusTone statusTone;

    /// <summary>
    /// Maps the trim status to a theme brush key: Exact shows success, Drift and Invalid show
    /// warning, Danger shows danger, and any other status falls back to tertiary text.
    /// </summary>
    public Brush TrimStatusBrush => ThemeService.Brush(TrimStatusKind switch
    {
        TrimStatusKind.Exact => "Success",
        TrimStatusKind.Drift or TrimStatusKind.Invalid => "Warning",
        TrimStatusKind.Danger => "Danger",
        _ => "TextTertiary",
    });

    /// <summary>
    /// Only the Danger status gets a filled background; every other status stays transparent.
    /// </summary>
    public Brush TrimStatusBackground => TrimStatusKind == TrimStatusKind.Danger
        ? ThemeService.Brush("DangerBg")
        : Brushes.Transparent;

    bool lastQueueRunning;

    /// <summary>
    /// In batch mode, the header shows the selected count next to the total item count.
    /// </summary>
    public string SidebarHeader => IsMulti
        ? Loc.Lf("文件 · {0}  已选 {1}", Items.Count, selected.Count)
        : Loc.Lf("文件 · {0}", Items.Count);

    public string ImportButtonText => IsScanning ? Loc.L("正在扫描…") : Loc.L("+ 导入文件");
    public string StartButtonText => IsMulti
        ? Loc.Lf("开始转换（{0} 个）", BatchReadyCount)
        : Loc.L("开始转换");
    public string BatchHeader => Loc.Lf("已选 {0} 个文件", selected.Count);
    /// <summary>
    /// An item counts as ready only when its badges and media info are present and it is not
    /// skipped. StartButtonText and CanStart both use this count.
    /// </summary>
    int BatchReadyCount => selected.Count(i => i.Badges != null && !i.IsSkipped && i.Info != null);

    public ObservableCollection<MediaItemViewModel> Items { get; }
    public ICollectionView VisibleItems { get; }
    public ObservableCollection<MediaItemViewModel> BatchRows { get; }
    public IReadOnlyList<MediaItemViewModel> SelectedItems => selected;
    public event Action<IReadOnlyList<MediaItemViewModel>>? SelectionRequested;

    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// Player mode hides the conversion chrome and batch list and swaps which empty-state panel
    /// shows when there are no items.
    /// </summary>
    public bool ShowConvertChrome => !IsPlayerMode;
    public bool ShowBatchList => IsMulti && !IsPlayerMode;
    public bool ShowConvertEmpty => !HasItems && !IsPlayerMode;
    public bool ShowPlayerEmpty => !HasItems && IsPlayerMode;
    public ConvertQueue Queue { get; }
    public string QueueButtonText => Loc.Lf("队列 · {0}", Queue.Jobs.Count);
    public int UnseenCount => Queue.UnseenFinishedCount;
    /// <summary>
    /// Uses the queue's count of finished jobs not yet seen, the same value that UnseenCount
    /// exposes.
    /// </summary>
    public bool HasUnseen => Queue.UnseenFinishedCount > 0;
    public bool ShowSelectHint => HasItems && !HasSelection;

    /// <summary>
    /// Get-only, so it can be assigned only during construction.
    /// </summary>
    public string AppVersion
    {
        get;
    }
}
