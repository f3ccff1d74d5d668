using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core.About;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Import;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Galvilia.App.ViewModels;

/// <summary>
/// Shared state between the convert panel and the player. One selected file drives both.
/// </summary>
public partial class ConvertViewModel : LocalizedObservable
{
    public ConvertViewModel()
    {
        Modes =
        [
            new Choice<ConvertMode>(ConvertMode.Reencode, () => Loc.L("重新编码")),
            new Choice<ConvertMode>(ConvertMode.Remux, () => Loc.L("无损直通")),
            new Choice<ConvertMode>(ConvertMode.AudioOnly, () => Loc.L("只要音频"))
        ];

        // Each Choice takes a label function rather than a string, so labels are re-read when the
        // language changes.
        RemuxContainers = [.. RemuxCompatibility.Containers.Select(
            c => new Choice<string>(c, () => RemuxCompatibility.DisplayName(c)))];

        Resolutions = [.. ConvertResolution.Options.Select(
            o => new Choice<int>(o.Height ?? 0, () => ConvertResolution.Label(o.Height)))];

        TargetModes =
        [
            new Choice<ReencodeTargetMode>(ReencodeTargetMode.Ratio, () => Loc.L("按比例压缩")),
            new Choice<ReencodeTargetMode>(ReencodeTargetMode.CapMB, () => Loc.L("限制体积上限")),
            new Choice<ReencodeTargetMode>(ReencodeTargetMode.ManualKbps, () => Loc.L("手动指定码率"))
        ];

        // Ordinals run from 1 to 16; the first audio track is 1, not 0.
        AudioOrdinals = [.. Enumerable.Range(1, AudioExtract.MaxOrdinal).Select(
            n => new Choice<int>(n, () => Loc.Lf("第 {0} 条音轨", n)))];

        AudioFormats = new ObservableCollection<AudioFormatChoice>(
            AudioExtract.DisplayOrder.Select(f => new AudioFormatChoice(f)));

        CompletionActionChoices = [.. CompletionActions.All.Select(
            a => new Choice<CompletionAction>(a, () => CompletionActions.DisplayName(a)))];

        store = new ConvertSettingsStore(AppPaths.ConvertSettingsFile);

        selected = [];
        AudioTracks = [];
        ExplicitAudioChoices = [];
        // A few ffprobe runs and thumbnails at a time, so a large drop doesn't start them all at once.
        probeGate = new ConcurrencyGate(4);
        thumbGate = new ConcurrencyGate(2);
        encoderStatus = "";
        AppVersion = ReadVersion();
        includeSubfolders = ImportSettings.LoadIncludeSubfolders();

        PresetChips = new ObservableCollection<NamedPanelPreset>();

        Items = new ObservableCollection<MediaItemViewModel>();
        BatchRows = new ObservableCollection<MediaItemViewModel>();
        VisibleItems = CollectionViewSource.GetDefaultView(Items);
        // The search box trims its text and ignores case in the current culture; a blank box shows
        // every item.
        VisibleItems.Filter = FilterItem;
        Items.CollectionChanged += OnItemsChanged;

        Queue = new ConvertQueue(RunJobAsync);
        Queue.PropertyChanged += OnQueuePropertyChanged;
        Queue.Jobs.CollectionChanged += OnQueueCollectionChanged;
        Queue.JobFinished += OnQueueJobCompleted;
        Queue.RunCompleted += OnRunCompleted;
        QueueShutdown.Attach(Queue);

        // Everything left in the thumbnail cache is an orphan the moment a launch begins.
        // Best-effort: a locked leftover just waits for the next run.
        try
        {
            if (Directory.Exists(AppPaths.ThumbnailDir))
            {
                Directory.Delete(AppPaths.ThumbnailDir, true);
            }
        }
        catch (Exception)
        {
        }

        // Pulls a saved session in; while it is applied nothing is written back, and the rule stays armed for
        // whatever the user changes next.
        if (store.LastError is { } storeError)
        {
            AppLog.Write("settings", $"convert-settings.json {storeError}");
        }
        // This runs before the store-wide fields below, so a session can't overwrite them.
        ApplySettings(store.LastUsed);

        // App-wide answers read off the store rather than the last session.
        fastStartEnabled = store.FastStart;
        completionAction = store.CompletionAction;
        outputOverride = store.OutputDirectory;

        RebuildPresetChips();

        SyncAudioFormatRows();
        foreach (var row in AudioFormats)
        {
            // Only a row that is turned on, enabled and different from the current format changes
            // AudioFormat; turning a row off, or setting the same format again, does nothing.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AudioFormatChoice.IsSelected) && row.IsSelected && row.IsEnabled &&
                    AudioFormat != row.Format)
                {
                    AudioFormat = row.Format;
                }
            };
        }
    }

    // The version, read off the build rather than kept in a second place.
    private static string ReadVersion()
    {
        var attribute = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        return AppVersionText.Display(attribute?.InformationalVersion);
    }

    // The queue is UI-thread bound; the conversion moves off it, never touches Queue or its items, and reports
    // through progress instead.
    private Task<ConvertOutcome> RunJobAsync(QueueJob job, IProgress<ConvertProgress> progress, Action<Process> onStarted, CancellationToken ct)
    {
        // paths and encoders are assumed set by InitializeAsync before any job can run; a new
        // converter is made for each job.
        var converter = new Galvilia.Core.Convert.Converter(paths!, AppPaths.LogDir);
        return converter.RunAsync(job.Request, encoders!, progress, ct, onStarted);
    }

    private void RefreshQueueBindings()
    {
        OnPropertyChanged(nameof(QueueButtonText));
        OnPropertyChanged(nameof(UnseenCount));
        OnPropertyChanged(nameof(HasUnseen));
        OnPropertyChanged(nameof(HasQueueJobs));
        OnPropertyChanged(nameof(QueueTotalLine));
        OnPropertyChanged(nameof(QueueTotalPercent));
        OnPropertyChanged(nameof(QueueTotalPercentText));
        OnPropertyChanged(nameof(QueueCurrentLabel));
        OnPropertyChanged(nameof(QueueCurrentPercent));
        OnPropertyChanged(nameof(QueueCurrentPercentText));
        OnPropertyChanged(nameof(QueueAllLabel));
        // The running flag and the Cancel command are raised only when the state flips, not on
        // every progress tick that comes through here.
        var running = Queue.IsActive;
        if (running != lastQueueRunning)
        {
            lastQueueRunning = running;
            OnPropertyChanged(nameof(IsQueueRunning));
            // The Cancel button follows the run: when it ends on its own, the button has to notice at once.
            CancelCurrentCommand.NotifyCanExecuteChanged();
        }
        // Runs on every refresh, because a finished job makes Clear possible while the queue keeps
        // running.
        ClearFinishedCommand.NotifyCanExecuteChanged();
        UpdateStatusLine();
    }

    private void SyncAudioFormatRows()
    {
        foreach (var row in AudioFormats)
        {
            row.IsSelected = row.Format == AudioFormat;
        }
    }

    // The story the bottom line tells, and the colour a reader should know it by.
    private void UpdateStatusLine()
    {
        // A running queue outranks the file's own phase; the checks are in order, so the first one
        // that matches decides the stage.
        var stage =
            IsQueueRunning ? StatusStage.Converting :
            Phase == ConvertPhase.NoFile ? StatusStage.NoFile :
            Phase == ConvertPhase.Probing ? StatusStage.Probing :
            Phase == ConvertPhase.Succeeded ? StatusStage.Succeeded :
            Phase == ConvertPhase.Failed ? StatusStage.Failed :
            Phase == ConvertPhase.Cancelled ? StatusStage.Cancelled :
            StatusStage.Ready;

        (StatusLineText, StatusTone) = ConvertStatusLine.Describe(new ConvertStatusLine.Input(
            stage, EncodersReady, CanStart, QueueCurrentPercent, ResultTitle, Queue.ActiveJob?.IsFinalizing == true));
    }
    #region InfoToggleText

    /// <summary>A label naming where a press will take the info toggle.</summary>
    public string InfoToggleText => InfoDetailed ? Loc.L("简洁") : Loc.L("详细");
    #endregion

    private void SettingsChanged()
    {
        if (applyingSettings)
        {
            return;
        }

        store.SaveLastUsed(CurrentSettings());
        if (store.LastError is { } storeError)
        {
            AppLog.Write("settings", $"convert-settings.json {storeError}");
        }
        UpdateEstimate();
    }

    private void RefreshAudioVisibility()
    {
        OnPropertyChanged(nameof(SingleHasNoAudio));
        OnPropertyChanged(nameof(ShowAudioSettings));
        OnPropertyChanged(nameof(ShowAudioPick));
        OnPropertyChanged(nameof(ShowAudioOrdinal));
        OnPropertyChanged(nameof(ShowExplicitAudio));
        OnPropertyChanged(nameof(ShowFastStart));
    }

    // ---------- settings carry-over ----------

    private static double? ParsePositive(string text)
    {
        // Accepts either the user's culture or the invariant one, so "1,5" and "1.5" both parse
        // where the culture uses a comma; only a finite figure above zero counts, anything else
        // (empty, zero, negative, NaN, infinity) is null.
        var trimmed = (text ?? "").Trim();
        if ((double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                 System.Globalization.CultureInfo.CurrentCulture, out var d) ||
             double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                 System.Globalization.CultureInfo.InvariantCulture, out d)) &&
            d > 0 && double.IsFinite(d))
        {
            return d;
        }
        return null;
    }

    /// <summary>The panel's present state as the model that gets saved; also the argument of a preset save.</summary>
    private ConvertPanelSettings CurrentSettings() => new()
    {
        Mode = SelectedMode,
        RemuxContainer = RemuxContainer,
        RemuxAudioPolicy = RemuxAudioPolicy,
        VideoCodec = VideoCodec,
        TargetHeight = TargetHeightChoice == 0 ? null : TargetHeightChoice,
        TargetMode = TargetMode,
        RatioPercent = RatioPercent,
        // Only a readable entry reaches a property; these hold the last good figure and it is what a preset keeps.
        CapMB = lastCapMB,
        ManualKbps = lastManualKbps,
        AudioPick = AudioPick,
        AudioOrdinal = AudioOrdinal,
        AudioFormat = AudioFormat
    };

    /// <summary>
    /// Puts a saved panel state back on the controls. Neutralises the transient answers a saved state never
    /// carried: per-file track inclusion, a pinned stream that may not exist now, and the trim.
    /// </summary>
    private void ApplySettings(ConvertPanelSettings s)
    {
        // Normalised first, so an old or hand-edited file can't put an out-of-range value on the
        // controls.
        s = s.Normalized();
        // Every setter below would otherwise call SettingsChanged and save a half-applied state;
        // the flag makes it return early until the finally clears it, even if a setter throws.
        applyingSettings = true;
        try
        {
            // With several files there is no single file whose tracks were picked, so Custom turns
            // into All.
            RemuxAudioPolicy = IsMulti && s.RemuxAudioPolicy == RemuxAudioPolicy.Custom
                ? RemuxAudioPolicy.All : s.RemuxAudioPolicy;
            RemuxContainer = s.RemuxContainer;
            VideoCodec = s.VideoCodec;
            TargetHeightChoice = s.TargetHeight ?? 0;
            TargetMode = s.TargetMode;
            RatioPercent = s.RatioPercent;
            lastCapMB = s.CapMB;
            // The cap is shown in the current culture with up to two decimals, while the kbps box
            // uses the invariant form; ParsePositive reads either one back.
            CapMBText = s.CapMB.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            lastManualKbps = s.ManualKbps;
            ManualKbpsText = s.ManualKbps.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // An explicit track belongs to one file; with several files it falls back to following
            // each file's own choice.
            AudioPick = IsMulti && s.AudioPick == AudioPick.Explicit ? AudioPick.Default : s.AudioPick;
            AudioOrdinal = s.AudioOrdinal;
            AudioFormat = s.AudioFormat;
            // The mode is set last, so whatever reacts to it sees the other settings already in
            // place.
            SelectedMode = s.Mode;

            // Track inclusion is per file and never saved; every track starts included again.
            foreach (var track in AudioTracks)
            {
                track.IsIncluded = true;
            }

            // A pinned stream index from an earlier file may not exist here; it is cleared first,
            // and a fresh one is chosen only when Explicit is still the pick.
            ExplicitAudioIndex = -1;
            if (AudioPick == AudioPick.Explicit)
            {
                EnsureExplicitAudio();
            }
        }
        finally
        {
            applyingSettings = false;
        }

        // A trim set on the last file is not carried into this one.
        if (TrimEnabled)
        {
            ResetTrim();
        }

        RefreshAudioVisibility();
        ReportEncoderForPreset();
        UpdateEstimate();
    }

    /// <summary>Built-ins first (their order is fixed), then custom presets in the order they were saved.</summary>
    private void RebuildPresetChips()
    {
        PresetChips.Clear();
        foreach (var builtIn in ConvertPanelSettings.BuiltIns)
        {
            PresetChips.Add(builtIn);
        }
        foreach (var custom in store.CustomPresets)
        {
            PresetChips.Add(custom);
        }
    }

    // A preset applies as a value: the panel's settings at once, saved as the settings the next visit resumes.
    [RelayCommand]
    private void ApplyPreset(NamedPanelPreset? preset)
    {
        if (preset == null)
        {
            return;
        }
        ApplySettings(preset.Settings);
        // Saved here too, because ApplySettings wrote nothing while its flag was set.
        store.SaveLastUsed(CurrentSettings());
        ShowEnqueued(null);
        AppLog.Write("settings", $"apply preset {preset.Id} ({preset.Name})");
    }

    // ---------- the quiet corners behind the buttons ----------

    [RelayCommand]
    private void SavePreset()
    {
        var dialog = new Views.SavePresetDialog { Owner = Application.Current?.MainWindow };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        store.AddCustom(dialog.PresetName, CurrentSettings());
        if (store.LastError is { } storeError)
        {
            AppLog.Write("settings", $"convert-settings.json {storeError}");
        }
        RebuildPresetChips();
    }

    [RelayCommand]
    private void DeletePreset(NamedPanelPreset? preset)
    {
        // Built-in presets can't be removed; a null or built-in preset is ignored.
        if (preset == null || preset.IsBuiltIn)
        {
            return;
        }
        store.RemoveCustom(preset.Id);
        RebuildPresetChips();
    }

    [RelayCommand]
    private void ToggleInfoDetail() => InfoDetailed = !InfoDetailed;

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(StartButtonText));
        StartCommand.NotifyCanExecuteChanged();
        UpdateStatusLine();
    }

    // ---------- trim ↔ playhead ----------

    // Available while a source is loaded.
    [RelayCommand(CanExecute = nameof(CanUsePlayhead))]
    private void UsePlayheadForStart() { var ts = TakePlayhead(); if (ts != null) TrimStartText = ts; }

    [RelayCommand(CanExecute = nameof(CanUsePlayhead))]
    private void UsePlayheadForEnd() { var ts = TakePlayhead(); if (ts != null) TrimEndText = ts; }

    // The head's present position as a value of the box's own format, or null when no source or playhead is there
    // to ask: the one guard both callers share.
    private string? TakePlayhead() => Source is { } source && PlayheadTicks?.Invoke() is { } ticks
        ? Playhead.ToTrimText(ticks, source.DurationSeconds)
        : null;

    /// <summary>
    /// Locates the FFmpeg files and probes the encoders. Called once at start-up and again by the re-detect link.
    /// The cache answers unless a re-probe is forced.
    /// </summary>
    public async Task InitializeAsync(bool forceReprobe = false)
    {
        // The location is looked up once and kept; a re-probe reuses it and only checks the
        // encoders again.
        paths ??= FfmpegPaths.Locate(AppContext.BaseDirectory);
        if (paths == null)
        {
            ShowEncoderStatus(LocText.Of(() => Loc.L("程序文件不完整，请重新安装 Galvilia。")));
            return;
        }

        // Start is blocked while the probe runs; on failure it stays false until a re-probe
        // succeeds.
        EncodersReady = false;
        ShowEncoderStatus(LocText.Of(() => forceReprobe ? Loc.L("正在重新检测编码器…") : Loc.L("正在检测可用的视频编码器…")));
        try
        {
            var ffmpegVersion = await EncoderProbe.FfmpegVersionAsync(paths).ConfigureAwait(true);
            // The cache key joins the FFmpeg version with the GPU driver fingerprint, so a change
            // to either forces a fresh probe.
            var key = EncoderProbe.BuildEnvironmentKey(ffmpegVersion, GpuDriverInfo.Fingerprint());
            var (result, fromCache) = await new EncoderProbeCache(AppPaths.EncoderCacheFile)
                .GetOrProbeAsync(paths, key, forceReprobe).ConfigureAwait(true);
            encoders = result;
            EncodersReady = true;
            ReportEncoderForPreset(fromCache);
        }
        catch (Exception ex)
        {
            AppLog.Write("convert", "encoder probe failed: " + ex);
            ShowEncoderStatus(LocText.Of(() => Loc.L("编码器检测失败，可以点「重新检测」再试。")));
        }
    }

    /// <summary>
    /// Picking a mode says which codec the panel is judging, so it reports this build's best encoder and whether
    /// there is any. fromCache records whether the answer came from the cache.
    /// </summary>
    private void ReportEncoderForPreset(bool fromCache = false)
    {
        if (encoders == null)
        {
            return;
        }
        encodersFromCache = fromCache;
        // HEVC availability is worked out even in remux or audio mode, so the codec choice shows
        // correctly when the user switches back.
        HevcAvailable = EncoderProbe.Usable(VideoCodec.Hevc, encoders).Count > 0;
        // No video is encoded in these modes, so the encoder line just says none is needed.
        if (SelectedMode is ConvertMode.Remux or ConvertMode.AudioOnly)
        {
            ShowEncoderStatus(LocText.Of(() => Loc.L("不需要")));
            return;
        }
        var usable = EncoderProbe.Usable(VideoCodec, encoders);
        var codec = VideoCodec == VideoCodec.Hevc ? "HEVC" : "H.264";
        ShowEncoderStatus(usable.Count == 0
            ? LocText.Of(() => Loc.Lf("这台电脑上没有能用的 {0} 编码器。", codec))
            : LocText.Of(() => Loc.Lf("{0} 编码器：{1}", codec, usable[0].DisplayName)));
        UpdateEstimate();
    }

    /// <summary>
    /// The LocText is kept next to its rendered string so the message can be redrawn when the
    /// language changes.
    /// </summary>
    private void ShowEnqueued(LocText? text)
    {
        enqueuedText = text;
        EnqueuedMessage = (string?)text;
    }

    private void ShowEncoderStatus(LocText text)
    {
        encoderStatusText = text;
        EncoderStatus = (string)text;
    }

    [RelayCommand]
    private Task Reprobe() => InitializeAsync(forceReprobe: true);

    // ---------- importing ----------

    private static string MediaFilter => Loc.L("音视频文件" +
        "|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.webm;*.ts;*.m2ts;*.flv;*.wmv;*.mpg;*.mpeg;*.3gp;" +
        "*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus|" + "所有文件" + "|*.*");

    #region PickFiles
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task PickFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.L("选择要转换的视频或音频文件（可多选）"),
            Filter = MediaFilter,
            Multiselect = true
        };
        if (dlg.ShowDialog() == true)
        {
            await ImportAsync(dlg.FileNames);
        }
    }
    #endregion

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task PickFolders()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = IncludeSubfolders ? Loc.L("选择文件夹（可多选，包含子文件夹）") : Loc.L("选择文件夹（可多选，不含子文件夹）"),
            Multiselect = true
        };
        if (dlg.ShowDialog() == true)
        {
            await ImportAsync(dlg.FolderNames);
        }
    }

    /// <summary>
    /// Importing is blocked while a scan runs, so two picks can't overlap.
    /// </summary>
    private bool CanImport() => !IsScanning;

    /// <summary>
    /// Run just before a pick's scan starts.
    /// </summary>
    public Action? FilesArriving { get; set; }
}
