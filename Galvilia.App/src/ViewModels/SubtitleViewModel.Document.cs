/*
 * Connects the subtitle document to the rest of the app. It builds libass overlay text for
 * preview, packages burn and mux conversion requests and hands them to a host queue callback,
 * mirrors document changes into the row collection, selection count and inspector drafts, and
 * writes inspector edits back. The host wires in the Func and Action properties; if EnqueueJob is
 * unset, queueing reports an error notice, and unset queries read as false or empty. Every
 * document change flows through OnDocumentChanged, which raises syncingSelection so that selection
 * pushed back by the view during a refresh is dropped. Drafts follow the single selected cue, and
 * each Commit method re-reads the stored value so the field shows what the document accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel : LocalizedObservable
{
    /// <summary>
    /// Both return null without querying the document when no cues are loaded; otherwise the lookup
    /// honours the current DisplayMode, so bilingual and single-language modes yield different
    /// cues.
    /// </summary>
    public AssCue? OverlayCueAt(double seconds) => HasCues ? doc.ActiveAssCue(seconds, DisplayMode) : null;
    public AssCue? NextOverlayCueAfter(double seconds) => HasCues ? doc.NextAssCue(seconds, DisplayMode) : null;

    /// <summary>A libass document carrying one cue.</summary>
    public string? BuildSingleAss(AssCue cue)
    {
        // The ASS canvas is sized to the primary video, so a resolved font and a video stream with
        // positive width and height are required; otherwise null is returned and nothing is
        // rendered.
        if (Font == null || Video?.PrimaryVideo is not { Width: > 0 } video || video.Height <= 0) return null;
        return SubtitleAssBuilder.BuildSingle(cue, video.Width, video.Height, Appearance, Font);
    }

    /// <summary>
    /// Builds the whole document in the current DisplayMode with the same preconditions as
    /// BuildSingleAss; EnqueueBurn treats null as "do not queue".
    /// </summary>
    private string? BuildAss()
    {
        if (Font == null || Video?.PrimaryVideo is not { Width: > 0 } video || video.Height <= 0) return null;
        return SubtitleAssBuilder.Build(doc.AssCues(DisplayMode), video.Width, video.Height, Appearance, Font);
    }

    /// <summary>Adds a job to the queue.</summary>
    public Func<ConvertRequest, LocText, LocText, QueueJob?>? EnqueueJob { get; set; }
    /// <summary>
    /// Enqueue passes every queued job here through Track, mux jobs as well as burn jobs.
    /// </summary>
    public SubtitleBurnProgressViewModel BurnProgress { get; } = new();
    /// <summary>
    /// Supplies the error notice shown when EnqueueJob returns no job; when unset or returning
    /// null, a generic try-again message is used instead.
    /// </summary>
    public Func<LocText?>? EnqueueBlockedReason { get; set; }

    /// <summary>Whether the encoder catalogue has loaded.</summary>
    public Func<bool>? EncodersReadyQuery { get; set; }

    /// <summary>The usable H.264 encoders.</summary>
    public Func<IReadOnlyList<string>>? UsableH264EncodersQuery { get; set; }

    /// <summary>
    /// Invoked by OpenQueuePanel; with no handler the command does nothing.
    /// </summary>
    public Action? OpenQueue { get; set; }

    /// <summary>
    /// Backs the CanExecute of BurnVideoCommand and needs cues, a loaded video that actually has a
    /// video stream, and a resolved font; RefreshCommands at the end of OnDocumentChanged
    /// re-evaluates it.
    /// </summary>
    private bool CanBurn() => HasCues && HasVideo && Video?.HasVideo == true && Font != null;

    [RelayCommand(CanExecute = nameof(CanBurn))] private void BurnVideo()
    {
        // Re-checked here so a direct execution with stale CanExecute state still cannot open the
        // dialog.
        if (!CanBurn()) return;
        new BurnExportWindow(this, OwnerWindow).ShowDialog();
    }

    [RelayCommand] private void OpenQueuePanel() => OpenQueue?.Invoke();

    /// <summary>
    /// Both re-invoke the host callback on every read, so they follow the current encoder
    /// catalogue; an unset callback reads as not ready with no encoders.
    /// </summary>
    public bool EncodersReady => EncodersReadyQuery?.Invoke() ?? false;
    public IReadOnlyList<string> UsableH264Encoders => UsableH264EncodersQuery?.Invoke() ?? Array.Empty<string>();

    /// <returns>File name of the output, or <c>null</c> when nothing was queued.</returns>
    public string? EnqueueBurn(string outputPath, int? maxHeight,
        Galvilia.Core.Subtitles.BitrateMode videoMode, int videoKbps, Galvilia.Core.Subtitles.BitrateMode audioMode, int audioKbps,
        bool fastStart, BurnEncoding? encoding = null)
    {
        // Returns null without any notice, unlike a refused enqueue, when video, font or ASS text
        // is unavailable.
        if (Video == null || Font == null) return null;
        if (BuildAss() is not { } ass) return null;

        // The container is the lowercased extension without its dot: "D:\out\Movie.MKV" gives
        // "mkv", and a path with no extension gives an empty string.
        string container = Path.GetExtension(outputPath).TrimStart('.').ToLowerInvariant();

        // The job takes the ASS text, cue count and style summary as they are now, so later edits
        // do not change what this job burns; Encoding falls back to BurnEncoding.Legacy when the
        // caller passes none.
        var job = new SubtitleBurnJob(ass, AppPaths.FontsDir, container, maxHeight,
            videoMode, videoKbps, audioMode, audioKbps,
            fastStart, this.doc.Cues.Count, StyleSummary) { Encoding = encoding ?? BurnEncoding.Legacy };
        // outputPath is split into directory, base name and extension, so the queue composes the
        // final name itself.
        var request = new ConvertRequest(Video, new ConvertPreset
        {
            Id = "subtitle.burn", Name = Loc.L("字幕烧录"), Mode = ConvertMode.Reencode, FastStart = fastStart,
        }, Path.GetDirectoryName(outputPath)!)
        {
            SubtitleBurn = job,
            OutputBaseName = Path.GetFileNameWithoutExtension(outputPath),
            OutputExtension = container,
        };
        // StyleSummary is copied into a local because the note is a lazy LocText; the closure then
        // renders the summary from queue time, not whatever style is set when the text is shown.
        string style = StyleSummary;
        return Enqueue(request, LocText.Of(() => Loc.Lf("将烧入：{0}", style)));
    }

    /// <returns>File name of the output, or <c>null</c> when nothing was queued.</returns>
    public string? EnqueueMux(string outputPath, bool fastStart)
    {
        if (Video == null) return null;

        // Same container rule as EnqueueBurn; SubtitleMuxJob gets the SRT export in the current
        // DisplayMode plus the cue count.
        string container = Path.GetExtension(outputPath).TrimStart('.').ToLowerInvariant();
        // The mux job carries the subtitles as currently displayed, not the file on disk.
        var job = new SubtitleMuxJob(doc.ExportSrt(DisplayMode), container, fastStart, doc.Cues.Count);
        // Unlike the burn preset, this one uses ConvertMode.Remux and also sets RemuxContainer to
        // the target container.
        var request = new ConvertRequest(Video, new ConvertPreset
        {
            Id = "subtitle.mux", Name = Loc.L("软字幕封装"), Mode = ConvertMode.Remux, RemuxContainer = container, FastStart = fastStart,
        }, Path.GetDirectoryName(outputPath)!)
        {
            SubtitleMux = job,
            OutputBaseName = Path.GetFileNameWithoutExtension(outputPath),
            OutputExtension = container,
        };
        return Enqueue(request, LocText.Of(() => Loc.L("播放时需要在播放器里打开字幕")));
    }

    /// <returns>File name of the output, or <c>null</c> when nothing was queued.</returns>
    private string? Enqueue(ConvertRequest request, LocText note)
    {
        // The operation label is lazy and computed from the request whenever it is displayed.
        var operation = LocText.Of(() => QueueText.OperationLabel(request));
        // A null result, whether the host refused or no callback is set, ends here with an error
        // notice and a null return.
        if (EnqueueJob?.Invoke(request, operation, note) is not { } job)
        {
            SetNotice(NoticeKind.Error, EnqueueBlockedReason?.Invoke() ?? LocText.L("没能加入队列，请稍后再试。"));
            return null;
        }
        BurnProgress.Track(job);
        // This is the requested name, e.g. "Movie" + "." + "mp4" gives "Movie.mp4"; per the
        // notice, the queue renames rather than overwrites on a clash, so the file produced may
        // differ.
        string name = request.OutputBaseName + "." + request.OutputExtension;
        AppLog.Write("subtitles", $"enqueued {operation} -> {Path.Combine(request.OutputDirectory, name)}");
        SetNotice(NoticeKind.Info, LocText.Lf("已加入队列：{0}（{1}）。同名文件已存在时会自动改名，不覆盖。", name, operation));
        // Reveals the affordance for opening the queue once something has been queued.
        ShowOpenQueue = true;
        return name;
    }

    /// <summary>
    /// Empty when nothing is selected; e.g. 3 selected rows give the localized "已选 3 条".
    /// </summary>
    public string SelectionText => SelectionCount <= 0 ? "" : Loc.Lf("已选 {0} 条", SelectionCount);
    public bool HasSelection => SelectionCount > 0;
    public string MinimumGapTitle => Loc.Lf("最小行间隔（{0} 毫秒）", 80);
    public int ResplitTargetMaxChars => doc.ResplitTargetMaxChars;
    public string ThresholdToolTip => Loc.L("再分句、合句时按这个字数判断长短，数值越小切得越碎。");

    public bool HidesTrailingPunctuation
    {
        get => doc.HidesTrailingPunctuation;
        // AppearanceChanged fires after the property notice so listeners redraw the overlay with
        // the new punctuation rule.
        set { doc.HidesTrailingPunctuation = value; OnPropertyChanged(nameof(HidesTrailingPunctuation)); AppearanceChanged?.Invoke(); }
    }

    public bool HidesAllPunctuation
    {
        get => doc.HidesAllPunctuation;
        set
        {
            doc.HidesAllPunctuation = value;
            OnPropertyChanged(nameof(HidesAllPunctuation));
            // CanToggleTrailingPunctuation derives from HidesAllPunctuation, so it is raised here;
            // the trailing flag's own stored value is left as it was.
            OnPropertyChanged(nameof(CanToggleTrailingPunctuation));
            AppearanceChanged?.Invoke();
        }
    }

    public bool CanToggleTrailingPunctuation => !doc.HidesAllPunctuation;

    public SubtitleDocument Document => doc;
    public event Action? DocumentReplaced;
    public event Action<double>? SeekRequested;
    public event Action<double>? SeekByRequested;
    public event Action? PlayRequested;
    public event Action? PauseRequested;
    public event Action<Guid>? RevealRequested;
    /// <summary>Fires after the document's selection may have changed, so the view can move its highlight to match.</summary>
    public event Action? SelectionSynced;
    /// <summary>The player's current position in ticks.</summary>
    public Func<long?>? PlayheadTicks { get; set; }

    /// <summary>
    /// Backing fields are assigned directly, so no property-change notifications run while the
    /// object is incomplete.
    /// </summary>
    public SubtitleViewModel()
    {
        doc = new SubtitleDocument();
        uiStore = new SubtitleUiStore(AppPaths.SubtitleUiFile);
        Filters = [.. CueFilters.All.Select(f => new Choice<CueFilter>(f, () => CueFilters.DisplayName(f)))];
        Columns = new ColumnLayout();
        // The inspector is empty until a row is selected.
        editStart = editEnd = editText = editTranslated = "";
        isOverlayVisible = true;
        previewSpeed = 1;
        DisplayModes = [.. SubtitleExportModes.All.Select(m => new Choice<Galvilia.Core.Subtitles.SubtitleExportMode>(m, () => SubtitleExportModes.DisplayName(m)))];
        EmphasisChoices = [.. SubtitleEmphasisStyles.All.Select(s => new Choice<SubtitleEmphasisStyle>(s, () => SubtitleEmphasisStyles.DisplayName(s)))];
        displayMode = Galvilia.Core.Subtitles.SubtitleExportMode.Bilingual;
        fontSize = SubtitleAppearance.FontSizeDefault;
        verticalPosition = SubtitleAppearance.PositionDefault;
        rowIndex = new Dictionary<Guid, CueRowViewModel>();
        rows = new ObservableCollection<CueRowViewModel>();
        thresholdText = SentenceSplitter.DefaultTargetMaxChars.ToString();

        credentialStore = new DpapiCredentialStore(AppPaths.TranslationKeysFile);
        ProviderChoices = [.. TranslationProviders.All.Select(p => new Choice<TranslationProviderId>(p, () => TranslationProviders.DisplayName(p)))];
        ScriptModeChoices = [.. new[]
        {
            ChineseScriptConversion.Mode.None, ChineseScriptConversion.Mode.SimplifiedToTraditional,
        }.Select(m => new Choice<ChineseScriptConversion.Mode>(m, () => ChineseScriptConversion.Title(m)))];
        languageOptions = Array.Empty<LanguageOption>();
        selectedLanguageValue = TranslationLanguageCatalog.Default.DisplayName;
        customLanguage = "";
        progressText = "";
        credentialSummary = "";

        // The callbacks read RotationChoices and SpeedChoices only when a choice is picked, after
        // both lists have been assigned; rotation values are cast to int for PreviewRotation.
        RotationChoices = PreviewTransform.Rotations
            .Select(r => new PreviewChoice(r, $"{r}°", c => PickPreviewChoice(RotationChoices, c, () => PreviewRotation = (int)c.Value))).ToList();
        SpeedChoices = PreviewTransform.Speeds
            .Select(v => new PreviewChoice(v, PreviewTransform.SpeedLabel(v), c => PickPreviewChoice(SpeedChoices, c, () => PreviewSpeed = c.Value))).ToList();
        // The initial marks match the field defaults: the first rotation, and the speed equal to 1
        // to agree with previewSpeed = 1.
        RotationChoices[0].IsSelected = true;
        SpeedChoices.First(c => c.Value == 1).IsSelected = true;

        // An unreadable file falls back to the defaults, so say so in the log where it can still be found.
        if (uiStore.LastError != null) AppLog.Write("settings", $"{AppPaths.SubtitleUiFile}: {uiStore.LastError}; subtitle UI prefs fall back to default");
        // Row padding uses the density's horizontal padding for left and right and its vertical
        // padding for top and bottom.
        metrics = SubtitleLayoutDensities.Metrics(uiStore.Density);
        rowPadding = new Thickness(metrics.RowHorizontalPadding, metrics.RowVerticalPadding, metrics.RowHorizontalPadding, metrics.RowVerticalPadding);
        Columns.Apply(uiStore.ColumnWidths);
        commandCategory = uiStore.CommandCategory;
        commandStripCollapsed = uiStore.CommandStripCollapsed;

        FontOptions = SubtitleFontCatalog.Discover(AppPaths.FontsDir);
        // With no fonts found, font may stay null, which blocks CanBurn and every ASS build above.
        font = SubtitleFontCatalog.Resolve(FontOptions, null);
        AppLog.Write("subtitles", "fonts: "
            + (FontOptions.Count == 0 ? "(none)" : string.Join(", ", FontOptions.Select(f => f.DisplayName + "[" + f.Font.FullName + "]")))
            + $" from {AppPaths.FontsDir}");
        // Subscribed only after all state is built, so the handler never sees a half-initialised
        // view model.
        doc.Changed += OnDocumentChanged;
        InitTranslation();
    }

    private void OnDocumentChanged(DocumentChange change)
    {
        // While set, SetSelectionFromView ignores selection events the view raises as rows are
        // replaced; the finally block clears it even if a refresh throws.
        syncingSelection = true;
        try
        {
            // Cue, view and source changes all refresh rows, but only cue and source changes force
            // in-place updates when the id order is unchanged; a pure view change with the same
            // ids leaves rows as they are.
            if (change.HasFlag(DocumentChange.Cues) || change.HasFlag(DocumentChange.View) || change.HasFlag(DocumentChange.Source))
                RefreshRows(change.HasFlag(DocumentChange.Cues) || change.HasFlag(DocumentChange.Source));
            if (change.HasFlag(DocumentChange.Selection) || change.HasFlag(DocumentChange.Cues)
                || change.HasFlag(DocumentChange.Source) || change.HasFlag(DocumentChange.View))
            {
                SelectionCount = doc.SelectionCount;
                LoadDrafts();
                // Keep the view's highlight in step with the document for any change that can retarget the selection.
                SelectionSynced?.Invoke();
            }
        }
        finally { syncingSelection = false; }

        if (change.HasFlag(DocumentChange.Threshold))
        {
            // A threshold change recomputes derived values on every row and mirrors the document's
            // threshold into ThresholdText.
            foreach (var row in Rows) row.UpdateDerived(doc);
            ThresholdText = doc.ResplitTargetMaxChars.ToString();
            OnPropertyChanged(nameof(ResplitTargetMaxChars));
        }
        if (change.HasFlag(DocumentChange.Source))
        {
            OnPropertyChanged(nameof(HasCues));
            OnPropertyChanged(nameof(SourceFileName));
            OnPropertyChanged(nameof(EditorPlaceholder));
            OnTranslationSourceChanged();
            DocumentReplaced?.Invoke();
        }
        if (change.HasFlag(DocumentChange.Cues) || change.HasFlag(DocumentChange.Source)) NotifyKoreanWarning();
        if (change.HasFlag(DocumentChange.Cues) || change.HasFlag(DocumentChange.Source)
            || change.HasFlag(DocumentChange.View)) AppearanceChanged?.Invoke();

        // These headers, sort markers and tooltips are raised on every change regardless of flags;
        // RefreshCommands then re-evaluates CanExecute states such as CanBurn.
        OnPropertyChanged(nameof(CuesSummary));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(TimeHeader));
        OnPropertyChanged(nameof(CharsHeader));
        OnPropertyChanged(nameof(CpsHeader));
        OnPropertyChanged(nameof(TimeSortActive));
        OnPropertyChanged(nameof(CharsSortActive));
        OnPropertyChanged(nameof(CpsSortActive));
        OnPropertyChanged(nameof(UndoToolTip));
        OnPropertyChanged(nameof(RedoToolTip));
        RefreshCommands();
    }

    /// <summary>Brings the row collection in line with the document. When every row keeps its identity, the rows are
    /// updated in place rather than rebuilt. Rows are identified by cue id.</summary>
    private void RefreshRows(bool cuesChanged)
    {
        var cues = doc.DisplayCues;
        // The layout counts as the same only when count and id order both match. Rows [a,b,c]
        // against cues [a,c] differ in count, so the collection is rebuilt, reusing a's and c's
        // row objects and dropping b from rowIndex.
        bool sameLayout = Rows.Count == cues.Count;
        for (int i = 0; sameLayout && i < cues.Count; i++) if (Rows[i].Id != cues[i].Id) sameLayout = false;

        if (!sameLayout)
        {
            // Rebuild, but reuse each surviving cue's row object.
            var rebuilt = new List<CueRowViewModel>(cues.Count);
            for (int i = 0; i < cues.Count; i++)
            {
                var reused = rowIndex.TryGetValue(cues[i].Id, out var row) ? row : null;
                reused?.Update(cues[i], i + 1, doc);
                // Row numbers are 1-based display positions, refreshed on reused rows before they
                // are added.
                rebuilt.Add(reused ?? new CueRowViewModel(cues[i], i + 1, doc));
            }
            rowIndex = rebuilt.ToDictionary(r => r.Id);
            // A new collection is assigned rather than mutating the old one, so bindings see a
            // single replacement.
            Rows = new ObservableCollection<CueRowViewModel>(rebuilt);
        }
        else if (cuesChanged)
        {
            for (int i = 0; i < cues.Count; i++) Rows[i].Update(cues[i], i + 1, doc);
        }
    }

    // --- selection, read and pushed down from the view ----------------------------------------

    public IReadOnlySet<Guid> SelectedIds => doc.SelectedIds;

    /// <summary>Called by the subtitle view when its own selection changes.
    /// Suppressed while a document change is being applied, so the feedback loop through the observer never happens.</summary>
    public void SetSelectionFromView(IEnumerable<Guid> ids, Guid? lastClicked)
    {
        if (syncingSelection) return;
        doc.SetSelection(ids, lastClicked);
    }

    /// <summary>Moves the selection to the neighbouring element for keyboard navigation.</summary>
    /// <returns>The element now selected, or null.</returns>
    public Guid? MoveSelection(bool down) => doc.MoveSelection(down);

    // --- the editor ---------------------------------------------------------------------------
    // The drafts are loaded from the document whenever the selection changes and written back
    // through the Commit methods.

    private void LoadDrafts()
    {
        // Drafts load only for exactly one selected cue; with none or several, draftCueId becomes
        // null and every Commit method returns immediately.
        var cue = SingleSelectedCue();
        draftCueId = cue?.Id;
        EditStart = cue is not null ? CueTime.SrtTimestamp(cue.Start) : "";
        EditEnd = cue is not null ? CueTime.SrtTimestamp(cue.End) : "";
        EditText = cue?.Text ?? "";
        EditTranslated = cue?.TranslatedText ?? "";
        OnPropertyChanged(nameof(ShowEditor));
        OnPropertyChanged(nameof(EditorPlaceholder));
    }

    private SubtitleCue? SingleSelectedCue()
        => doc.SelectionCount == 1 ? doc.Find(doc.SelectedIds.First()) : null;

    public void CommitStart()
    {
        if (draftCueId is not { } id || doc.Find(id) is not { } cue) return;
        // An unparsable draft changes nothing and is reformatted below. The notice appears only
        // when the update is rejected and the time really differs by more than 0.5 ms, so
        // re-committing an unchanged start, e.g. 12.000 against 12.000, stays silent.
        if (CueTime.Parse(EditStart) is { } t
            && !doc.UpdateStart(id, t)
            && Math.Abs(t - cue.Start) > 0.0005)
            SetNotice(NoticeKind.Info, LocText.L("开始时间没有改：必须早于结束时间至少 0.05 秒，且不能是负数。"));
        // Re-reading from the document shows the stored value, whether or not the update took.
        EditStart = CueTime.SrtTimestamp(doc.Find(id)!.Start);
    }

    public void CommitEnd()
    {
        if (draftCueId is not { } id || doc.Find(id) is not { } cue) return;
        if (CueTime.Parse(EditEnd) is { } t
            && !doc.UpdateEnd(id, t)
            && Math.Abs(t - cue.End) > 0.0005)
            SetNotice(NoticeKind.Info, LocText.L("结束时间没有改：必须晚于开始时间至少 0.05 秒。"));
        EditEnd = CueTime.SrtTimestamp(doc.Find(id)!.End);
    }

    public void CommitText()
    {
        if (draftCueId is not { } id || doc.Find(id) is not { } cue) return;
        // CRLF becomes LF and the text is trimmed, so whitespace-only input counts as empty and is
        // rejected.
        string text = EditText.Replace("\r\n", "\n").Trim();
        if (text.Length == 0)
        {
            EditText = cue.Text;  // Revert: empty text is not accepted.
            SetNotice(NoticeKind.Info, LocText.L("原文不能为空。要删除这一行，请按 Delete。"));
            return;
        }
        doc.UpdateText(id, text);
        // The field is refilled from the document so it shows the text as stored.
        EditText = doc.Find(id)!.Text;
    }

    /// <summary>Writes the translated column's draft back into the selected element.</summary>
    public void CommitTranslated()
    {
        if (draftCueId is not { } id || doc.Find(id) is not { } cue) return;
        // Unlike CommitText, empty translated text is passed through rather than rejected; a null
        // stored value shows as an empty field.
        doc.UpdateTranslatedText(id, EditTranslated.Replace("\r\n", "\n").Trim());
        EditTranslated = doc.Find(id)!.TranslatedText ?? "";
    }

    public void SetAvailableListWidth(double width)
    {
        // Each call compresses from uiStore's saved widths rather than from the previously applied
        // result.
        availableListWidth = width;
        // Column widths are compressed to fit the available width.
        Columns.Apply(uiStore.ColumnWidths.Compressed(width));
    }
}
