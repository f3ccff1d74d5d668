/*
 * Turns the Convert page's selection and settings into queue jobs, and keeps the page's estimate,
 * block, risk and trim text up to date along the way. UpdateBatch and UpdateRemuxPlan rebuild the
 * summary from CheckRow, BatchPrecheck and RemuxPlanner. The audio-track methods keep AudioTracks,
 * ExplicitAudioChoices and ExplicitAudioIndex in step with Source. The trim methods parse the
 * start and end text and probe for the nearest keyframe in the background; they yield a TrimRange
 * only once snappedStart is set. Start handles a single file and StartBatch handles many, and both
 * confirm risks and duplicates before calling TryEnqueue; OnRunCompleted reports results and runs
 * any completion action.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels;

/// <summary>The Convert page. Reads the selection that the media browser publishes and turns it into
/// queued jobs; the global queue does all the actual work.</summary>
public partial class ConvertViewModel : LocalizedObservable
{
    void UpdateBatch()
    {
        // When the settings themselves are invalid, rows are not checked at all: every row loses
        // its badges and skipped mark, the estimate is emptied and the settings problem becomes
        // the blocked text.
        var selectionPreflight = SettingsProblem();
        if (selectionPreflight is not null)
        {
            foreach (var item in selected)
            {
                item.Badges = [];
                item.IsSkipped = false;
            }

            EstimateText = "";
            BlockedText = selectionPreflight;
            // This early return also re-announces StartButtonText and refreshes commands, just
            // like the normal path at the end.
            OnPropertyChanged(nameof(StartButtonText));
            RefreshCommands();
            return;
        }

        var checks = new List<RowCheck>();
        foreach (var item in selected)
        {
            // Each row is checked once. Its badges and skipped flag come from that check, and the
            // same check objects go to Summarize so the batch totals match what the rows show.
            var check = CheckRow(item);
            item.Badges = check.Badges;
            item.IsSkipped = !check.IsEnqueueable;
            checks.Add(check);
        }
        // Summarize gives back the batch estimate text and a block reason, which may be null, for
        // the current mode and remux container.
        var (estimate, block) = BatchPrecheck.Summarize(SelectedMode, checks, RemuxContainer);
        EstimateText = estimate;
        // Attach the selected mode's notes even while no single item is focused.
        if (SelectedMode == ConvertMode.Reencode)
            ReencodeNotes = JoinNotes(ReencodeNoteLines(null));
        BlockedText = block;
        OnPropertyChanged(nameof(StartButtonText));
        RefreshCommands();
    }

    void UpdateRemuxPlan(MediaInfo source)
    {
        // The plan uses the chosen container, the audio policy and the container indexes of the
        // unticked tracks. It is stored in RemuxPlan even when it turns out to be incompatible.
        var plan = RemuxPlanner.Plan(source, RemuxContainer, RemuxAudioPolicy, ExcludedAudio());
        RemuxPlan = plan;

        var containerName = RemuxCompatibility.DisplayName(plan.Container);
        if (!plan.IsCompatible)
        {
            // For an incompatible plan, only the block reason and an empty estimate are set;
            // RiskText keeps its previous value.
            BlockedText = Loc.L("不能无损直通：") + plan.BlockedReason;
            EstimateText = "";
            return;
        }

        var keptSubtitles = plan.OutputStreams.Count(stream => stream.CodecType == "subtitle");
        var parts = Loc.Lf("不重新编码，只换封装为 {0} · 保留 {1} 条音轨", containerName, plan.IncludedAudio.Count);
        if (keptSubtitles > 0) parts += Loc.Lf("、{0} 条字幕", keptSubtitles);
        var trim = EffectiveTrim();
        // With a trim, the estimate scales the source size by output duration over source
        // duration, capped at 1. Example: a 2,000 MB, 600 s source with a 150 s output gives 0.25,
        // so about 500 MB. Without a trim, or when the duration is 0, the whole file size is
        // shown.
        EstimateText = parts + (trim is not null && source.DurationSeconds > 0
            ? Loc.Lf(" · 只导出一段，预计约 {0}", Format.FileSize((long)(source.FileSize * Math.Min(1.0, trim.OutputDuration / source.DurationSeconds))))
            : Loc.Lf(" · 预计约 {0}", Format.FileSize(source.FileSize)));

        var notices = new List<string>();
        // The "same as source" notice is left out while trimming, because cutting a segment
        // already makes the output differ.
        if (plan.IsRedundantSameContainerCopy && !IsTrimActive)
            notices.Add(Loc.L("输出会和源文件完全一样。换一种封装或去掉部分音轨才有意义。"));
        if (plan.SubtitleNotice is not null) notices.Add(plan.SubtitleNotice);
        if (plan.OtherNotice is not null) notices.Add(plan.OtherNotice);
        if (plan.PlaybackNote is not null) notices.Add(plan.PlaybackNote);
        RiskText = notices.Count > 0 ? string.Join("\n", notices) : null;
    }

    HashSet<int> ExcludedAudio()
    {
        var excluded = new HashSet<int>();
        // Collects the container stream indexes, not the 1-based ordinals, of unticked tracks.
        foreach (var index in AudioTracks.Where(track => !track.IsIncluded).Select(track => track.Stream.Index)) excluded.Add(index);
        return excluded;
    }

    void RebuildAudioTracks()
    {
        // Handlers are detached before clearing, so discarded choices no longer trigger estimate
        // updates.
        foreach (var track in AudioTracks) track.PropertyChanged -= OnTrackToggled;
        AudioTracks.Clear();
        if (Source is null) return;
        var ordinal = 0;
        foreach (var stream in Source.AudioStreams)
        {
            // Pre-increment makes the ordinals 1-based: the first audio stream gets 1.
            var choice = new AudioTrackChoice(stream, ++ordinal);
            choice.PropertyChanged += OnTrackToggled;
            AudioTracks.Add(choice);
        }
        RebuildExplicitAudioChoices();
    }

    /// <summary>The explicit-stream selector needs a stable identity that survives a UI culture change.
    /// The labels do not, so the identity is the container's own stream index
    /// (<see cref="StreamInfo.Index"/>).</summary>
    void RebuildExplicitAudioChoices()
    {
        // Saves and restores the previous flag value, so a rebuild nested inside an outer settings
        // application leaves the flag raised when it returns.
        var wasApplying = applyingSettings;
        applyingSettings = true;
        try
        {
            ExplicitAudioChoices.Clear();
            foreach (var track in AudioTracks)
            {
                // The label is a lambda read at display time, so it follows culture changes while
                // the stream index stays fixed.
                ExplicitAudioChoices.Add(new Choice<int>(track.Stream.Index, () => track.Label));
            }
            // Order matters: ClampAudioFormat plans with ExplicitAudioIndex, so the index must be
            // valid first.
            EnsureExplicitAudio();
            ClampAudioFormat();
        }
        finally { applyingSettings = wasApplying; }
    }

    /// <summary>Keep the current stream while the source still has it; otherwise choose its default,
    /// then its first, or none when the source has no audio.</summary>
    void EnsureExplicitAudio()
    {
        if (Source is null) return;
        if (Source.AudioStreams.Any(stream => stream.Index == ExplicitAudioIndex)) return;
        var replacement = Source.AudioStreams.FirstOrDefault(stream => stream.IsDefault) ?? Source.AudioStreams.FirstOrDefault();
        // -1 stands for no audio stream and is passed on as "no explicit stream" by
        // EffectivePreset.
        ExplicitAudioIndex = replacement?.Index ?? -1;
    }

    /// <summary>When the source-native format has no extension for the chosen track, fall back to M4A;
    /// a directly selected format never changes.</summary>
    void ClampAudioFormat()
    {
        // Only single-file passthrough is adjusted; multi-select and directly chosen formats
        // return here.
        if (IsMulti || Source is null || AudioFormat != AudioExportFormat.Passthrough) return;
        var selection = AudioExtract.Plan(Source, AudioPick, AudioOrdinal, ExplicitAudioIndex, AudioExportFormat.Passthrough);
        // The format switches only when a track was found but has no extension; with no track
        // found, the format stays as it is.
        if (selection?.Track is not null && selection.Extension is null) AudioFormat = AudioExportFormat.Aac;
    }

    void OnTrackToggled(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AudioTrackChoice.IsIncluded)) UpdateEstimate();
    }

    /// <summary>A batch preset carries no per-file track filter and no explicit stream, since those
    /// belong to the file shown on this page.</summary>
    ConvertPreset EffectivePreset(bool batch = false)
        => CurrentSettings().ToPreset(FastStartEnabled, batch ? null : ExcludedAudio(), batch || ExplicitAudioIndex < 0 ? null : ExplicitAudioIndex, batch);

    /// <summary>
    /// Maps page-relative seconds to file timestamps by adding the source start time. Example: a
    /// start time of 1.4 and a relative 90 gives 91.4.
    /// </summary>
    double ToAbsolute(double relative) => relative + (Source?.StartTime ?? 0);

    /// <summary>
    /// The inverse mapping, clamped so times before the file start show as 0.
    /// </summary>
    double ToRelative(double absolute) => Math.Max(0, absolute - (Source?.StartTime ?? 0));

    /// <summary>
    /// The file's start time, with a missing or negative value treated as 0.
    /// </summary>
    double FileStart => Math.Max(0, Source?.StartTime ?? 0);

    void ResetTrim()
    {
        // Cancels any probe still running so its late result cannot set snappedStart after the
        // reset.
        keyframeCts?.Cancel();
        snappedStart = null;
        keyframeFailure = null;
        TrimEnabled = false;
        TrimStartText = "0:00";
        TrimEndText = "";
        UpdateTrimStatus();
    }

    /// <summary>Null when the range can be used; otherwise the reason Start must wait.</summary>
    string? TrimValidationMessage()
    {
        if (Timecode.Parse(TrimStartText) is not { } start) return Loc.L("起点时间看不懂，试试 1:30 或 0:01:30.500");
        if (Timecode.Parse(TrimEndText) is not { } end) return Loc.L("终点时间看不懂，试试 1:30 或 0:01:30.500");
        if (end <= start) return Loc.L("终点必须晚于起点");
        // Allows 0.5 s past the duration. For a 60 s source, an end of 60.4 passes and 60.6 is
        // rejected.
        if (Source is not null && end > Source.DurationSeconds + 0.5)
            return Loc.Lf("终点超过了视频长度（{0}）", Timecode.Format(Source.DurationSeconds));
        return null;
    }

    TrimRange? EffectiveTrim()
    {
        // Stays null until a keyframe probe has set snappedStart, even when both texts are valid.
        if (!IsTrimActive || TrimValidationMessage() is not null || snappedStart is not { } snapped) return null;
        // All three values are absolute: snapped keyframe start, end, then requested start. The
        // null-forgiving parses rely on the validation just above having accepted both texts.
        return new TrimRange(
            snapped,
            ToAbsolute(Timecode.Parse(TrimEndText)!.Value),
            ToAbsolute(Timecode.Parse(TrimStartText)!.Value));
    }

    async void ProbeKeyframe()
    {
        // Every call drops the previous snapped start, so EffectiveTrim returns null and Start
        // stays blocked until this probe finishes.
        keyframeCts?.Cancel();
        snappedStart = null;
        keyframeFailure = null;
        if (!IsTrimActive || paths is null || Source is null || Timecode.Parse(TrimStartText) is not { } requestedRelative)
        {
            UpdateTrimStatus();
            UpdateEstimate();
            return;
        }

        // Keeps this probe's own token in a local, so the checks below test this probe and not a
        // newer one.
        var cts = keyframeCts = new CancellationTokenSource();
        var source = Source;
        UpdateTrimStatus(probing: true);
        try
        {
            // A 350 ms debounce: quick edits cancel during the delay, and that cancellation lands
            // in the empty catch below.
            await Task.Delay(350, cts.Token);
            var keyframe = await KeyframeProbe.FindKeyframeAsync(paths, source.Path, ToAbsolute(requestedRelative), FileStart, cts.Token);
            // The result is discarded if this probe was cancelled or Source changed while it ran.
            if (cts.IsCancellationRequested || !ReferenceEquals(source, Source)) return;
            snappedStart = keyframe.Keyframe;
            keyframeFailure = keyframe.Failure;
            UpdateTrimStatus();
            UpdateEstimate();
        }
        catch (OperationCanceledException)
        {
        }
    }

    void UpdateTrimStatus(bool probing = false)
    {
        // Branches are tried in order and the first match wins: inactive, invalid text, probe
        // failure, probing or unresolved, exact keyframe, large drift, small drift.
        TrimHintText = null;
        if (!IsTrimActive)
        {
            TrimStatusText = null;
            TrimStatusKind = TrimStatusKind.None;
        }
        else if (TrimValidationMessage() is { } problem)
        {
            TrimStatusText = problem;
            TrimStatusKind = TrimStatusKind.Invalid;
        }
        else if (!probing && keyframeFailure is not null)
        {
            TrimStatusText = (string)keyframeFailure;
            TrimStatusKind = TrimStatusKind.Danger;
        }
        else if (probing || EffectiveTrim() is not { } range)
        {
            TrimStatusText = Loc.L("正在找最近的关键帧…");
            TrimStatusKind = TrimStatusKind.Probing;
        }
        else if (range.IsExact)
        {
            TrimStatusText = Loc.Lf("起点正好落在关键帧上 · 成品约 {0}", Timecode.Format(range.OutputDuration));
            TrimStatusKind = TrimStatusKind.Exact;
        }
        else if (range.IsDriftSignificant)
        {
            TrimStatusText = Loc.Lf("你选的是 {0}，实际会得到 {1}，开头多 {2:0.0} 秒",
                Timecode.Format(range.RequestedDuration), Timecode.Format(range.OutputDuration), range.DriftSeconds);
            TrimHintText = Loc.Lf("起点会提前到最近的关键帧 {0}。", Timecode.Format(ToRelative(range.Start)));
            TrimStatusKind = TrimStatusKind.Danger;
        }
        else
        {
            TrimStatusText = Loc.Lf("实际起点 {0}（比所选早 {1:0.0} 秒）· 成品约 {2}",
                Timecode.Format(ToRelative(range.Start)), range.DriftSeconds, Timecode.Format(range.OutputDuration));
            TrimStatusKind = TrimStatusKind.Drift;
        }
        RefreshCommands();
    }

    [RelayCommand]
    private void PickOutputDirectory()
    {
        // Starts from the current override, else the source file's folder, else an empty path.
        var initial = outputOverride ?? (Source is not null ? Path.GetDirectoryName(Source.Path) : null);
        var dialog = new OpenFolderDialog { Title = Loc.L("选择输出目录"), InitialDirectory = initial ?? "" };
        if (dialog.ShowDialog() != true) return;
        SetOutputOverride(dialog.FolderName);
    }

    /// <summary>Clears the output override; the settings store forgets the directory too.</summary>
    [RelayCommand]
    private void ResetOutputDirectory() => SetOutputOverride(null);

    private void SetOutputOverride(string? folder)
    {
        outputOverride = folder;
        // The choice is saved to the store at once, and ShowFocused redraws the page with the new
        // directory.
        store.SetOutputDirectory(folder);
        OnPropertyChanged(nameof(HasOutputOverride));
        ShowFocused();
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        if (paths is null || encoders is null || !HasSelection) return;
        if (IsMulti)
        {
            StartBatch();
            return;
        }
        if (Source is null) return;

        var trim = IsTrimActive ? EffectiveTrim() : null;
        // An active trim with no resolved range returns silently.
        if (IsTrimActive && trim is null) return;   // Start stays disabled; the timing row explains why
        // A large keyframe drift needs the user's confirmation; declining leaves nothing queued.
        if (trim is not null && trim.IsDriftSignificant && !ThemedDialog.Confirm(
            Loc.Lf("你选的是 {0}，实际会得到 {1}，开头多出 {2:0.0} 秒。\n\n",
                Timecode.Format(trim.RequestedDuration), Timecode.Format(trim.OutputDuration), trim.DriftSeconds)
                + Loc.L("仍要这样导出吗？"),
            Loc.L("这一段会比你选的长很多"))) return;

        var preset = EffectivePreset();
        // The quality risk is confirmed only for re-encoding; other modes skip this prompt.
        if (preset.Mode == ConvertMode.Reencode && QualityRiskText is { } riskWarning && !ConfirmRisk(riskWarning)) return;
        var request = new ConvertRequest(Source, preset, OutputDirFor(Source)) { Trim = trim };
        if (Queue.HasPendingDuplicate(request)
            && !ConfirmDuplicate(Loc.Lf("「{0}」已经用同样的设置在队列里了，再加一次会得到两个一样的文件。", Path.GetFileName(Source.Path))))
            return;

        ClearResult();
        // The start and end text are formatted now, so the message shows the values from enqueue
        // time while its wording is localized when displayed.
        LocText? onDone = null;
        if (trim is not null)
        {
            var start = Timecode.Format(ToRelative(trim.Start));
            var end = Timecode.Format(ToRelative(trim.End));
            onDone = LocText.Of(() => Loc.Lf("只导出了一段：{0} → {1}（实际起点比所选早 {2:0.0} 秒）", start, end, trim.DriftSeconds));
        }
        // Resolved at display time so a culture change updates it.
        if (Queue.TryEnqueue(request, LocText.Of(() => QueueText.OperationLabel(request)), onDone, fromPanel: true) is null)
        {
            // A null result means the queue refused the job, which is reported as the licensing
            // gate.
            ShowQueueRejected();
            return;
        }
        AppLog.Write("queue", $"enqueue 1 mode={preset.Mode} source={Source.Path}");
        // Mode and file name are copied into locals, so the message lambda does not read page
        // state that may change later.
        var mode = SelectedMode;
        var fileName = Path.GetFileName(Source.Path);
        ShowEnqueued(LocText.Of(() => BatchPrecheck.EnqueuedMessage(mode, 1, 0, fileName)));
    }

    static void ShowQueueRejected()
    {
        AppLog.Write("queue", "enqueue refused: no Pro access");
        ThemedDialog.Warn(Galvilia.Core.Licensing.LicenseText.QueueRejected, Galvilia.Core.Licensing.LicenseText.GateTitle);
    }

    /// <summary>Asks whether to export despite a quality risk.</summary>
    static bool ConfirmRisk(string message) => ThemedDialog.Confirm(
        message + Loc.L("\n\n仍要按当前参数导出吗？"),
        Loc.L("这组参数有画质风险"));

    /// <summary>Asks whether to add a job that is already pending; the answer is logged.</summary>
    static bool ConfirmDuplicate(string message)
    {
        var confirmed = ThemedDialog.Confirm(message + Loc.L("\n\n仍要再加一次吗？"), Loc.L("已经在队列里了"));
        AppLog.Write("queue", "duplicate enqueue " + (confirmed ? "confirmed" : "declined"));
        return confirmed;
    }

    /// <summary>The multi-select half of this page: one request per item that can be enqueued, each
    /// resolving its own output path.</summary>
    void StartBatch()
    {
        // Items without Info are dropped, and CheckRow is run again here rather than reusing the
        // results from UpdateBatch.
        var readyToRun = selected.Where(item => item.Info is not null)
            .Select(item => (Item: item, Check: CheckRow(item)))
            .Where(x => x.Check.IsEnqueueable).ToList();
        var readyItems = readyToRun.Select(x => x.Item).ToList();
        if (readyItems.Count == 0) return;

        if (SelectedMode == ConvertMode.Reencode)
        {
            var riskyRows = readyToRun.Where(x => x.Check.IsRisky).ToList();
            if (riskyRows is not [])
            {
                // The example is the first help line of the first risky row's badge whose text
                // equals the localized risk label; it is null if no badge has that label.
                var firstRisk = riskyRows[0].Check.Badges.FirstOrDefault(badge => badge.Text == Loc.L("风险"))?.Help
                    .Split('\n')[0];
                if (!ConfirmRisk(
                    Loc.Lf("选中的文件里有 {0} 个在当前设置下有画质或体积风险（列表里已逐条标注）。", riskyRows.Count)
                    + (firstRisk is null ? "" : Loc.Lf("\n\n例如「{0}」：{1}", riskyRows[0].Item.FileName, firstRisk)))) return;
            }
        }

        // Checked once before any request is built; if TryEnqueue still refuses mid-loop, the jobs
        // already added stay queued and the loop stops.
        if (!Queue.AcceptsNewJobs()) { ShowQueueRejected(); return; }

        // Every file in the batch gets the same setting but its own resolved output path.
        var preset = EffectivePreset(batch: true);
        var requests = readyItems.Select(item => new ConvertRequest(item.Info!, preset, OutputDirFor(item.Info))).ToList();

        // One confirmation covers all duplicates; declining queues nothing.
        var duplicates = requests.Count(Queue.HasPendingDuplicate);
        if (duplicates > 0 && !ConfirmDuplicate(Loc.Lf("选中的文件里有 {0} 个已经用同样的设置在队列里了，再加一次会得到一样的文件。", duplicates))) return;

        ClearResult();
        foreach (var request in requests)
            if (Queue.TryEnqueue(request, LocText.Of(() => QueueText.OperationLabel(request)), fromPanel: true) is null)
            {
                ShowQueueRejected();
                return;
            }

        var batchMode = SelectedMode;   // the snapshot the closure captures
        var readyCount = readyItems.Count;
        // The skipped count includes items that had no Info as well as those that failed their
        // check.
        var skipped = selected.Count - readyItems.Count;
        ShowEnqueued(LocText.Of(() => BatchPrecheck.EnqueuedMessage(batchMode, readyCount, skipped, null)));
        AppLog.Write("queue", $"batch enqueue {readyItems.Count} / {selected.Count} mode={SelectedMode} container={RemuxContainer}");
    }

    private void OnRunCompleted(IReadOnlyList<QueueJob> ran)
    {
        // An empty run shows nothing and triggers no completion action.
        if (ran.Count == 0) return;
        ShowRunResult(ran);
        if (CompletionAction != CompletionAction.None)
        {
            // Targets are picked from each job's panel origin, its success, and its output path if
            // it has one.
            var targets = CompletionActions.Targets(ran.Select(j =>
                (j.FromPanel, j.State == QueueJobState.Succeeded, j.Outcome?.OutputPath)));
            AppLog.Write("queue", $"completion action {CompletionActions.Key(CompletionAction)} targets={targets.Count}");
            CompletionActionRunner.Perform(CompletionAction, targets);
        }
    }
}
