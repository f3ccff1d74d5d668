/*
 * Keeps the batch subtitle screen in step with a BatchSubtitleManager. User actions go to the
 * manager, and the manager's state comes back as bindable rows, counts, hints and command states.
 * Every manager change passes through Observe and a short timer into Refresh. Refresh rebuilds the
 * visible rows, raises change notice for every property, re-evaluates the commands and schedules a
 * session save, a cost estimate and a live preview. Each of those three jobs is debounced and
 * skipped when a signature string shows nothing relevant changed. Style controls write back
 * through WriteStyle, except while LoadStyleIntoFields holds suppressStyleWrite. The window calls
 * ActivateAsync once after mounting, and only from then on are saves allowed.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Batch;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels;

/// <summary>
/// 批量字幕视图的 ViewModel。
///
/// 它只做两件事：把 <see cref="BatchSubtitleManager"/> 的状态翻译成界面能直接绑定的样子（要不要显示、什么颜色、什么提示），
/// 以及在用户动作之后让管理器去做。处理本身在管理器里，它后台线程上跑，
/// 所以管理器上的每一条变更都可能发生在后台线程。
///
/// 所以 <see cref="Observe"/> 不能直接刷新：刷新会碰 <see cref="ObservableCollection{T}"/>
/// （WPF 不跨线程同步），后台线程上碰它会直接让整个程序崩掉。
/// 这里攒一个标志，切到界面线程再刷新；扫描的几百条事件因此只触发一次刷新。
/// </summary>
public sealed partial class BatchSubtitleViewModel : LocalizedObservable
{
    /// <summary>
    /// Reads and writes the saved session file. Nothing is saved until ActivateCoreAsync has loaded
    /// it and set restored.
    /// </summary>
    private readonly BatchSessionStore sessionStore;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer refreshTimer;
    private readonly DispatcherTimer saveTimer;
    private readonly ITranslationCredentialStore credentials;
    /// <summary>
    /// Row view models keyed by item key, ignoring case. Refresh reuses an item's row across
    /// refreshes and drops rows whose item has left the manager.
    /// </summary>
    private readonly Dictionary<string, BatchRowViewModel> rowCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer estimateTimer;
    private readonly DispatcherTimer previewTimer;
    /// <summary>
    /// Set while an Observe callback is queued on the dispatcher, so a burst of changes from the
    /// background queues only one callback.
    /// </summary>
    private bool refreshPending;
    /// <summary>
    /// Set once activation has run. Until then Refresh does not save, and empty lists skip the
    /// estimate and preview.
    /// </summary>
    private bool restored;
    /// <summary>
    /// While true, WriteStyle returns at once. This lets fields be loaded from a style without each
    /// setter pushing a half-loaded style back to the manager.
    /// </summary>
    private bool suppressStyleWrite;
    /// <summary>
    /// Set when the user confirms the style check and asks to skip it. Later burns in this view
    /// model then skip the dialog.
    /// </summary>
    private bool skipStyleCheckThisSession;
    /// <summary>
    /// Last estimate signature scheduled. Setting it to null forces the next ScheduleEstimate to
    /// run even when the inputs look unchanged.
    /// </summary>
    private string? estimateSignature;
    private CancellationTokenSource? estimateCts;
    private CancellationTokenSource? previewCts;
    private string? previewSignature;
    /// <summary>
    /// True only while OnSelectedRowChanged flips EditingPortrait to match the chosen row, so
    /// OnEditingPortraitChanged keeps the focused row instead of clearing it.
    /// </summary>
    private bool syncingFocusOrientation;
    /// <summary>
    /// Cached activation task. Repeated ActivateAsync calls await the same single run.
    /// </summary>
    private Task? activation;

    [ObservableProperty]
    private string? restoreNote;

    private LocText? restoreNoteText;

    [ObservableProperty]
    private string filter;

    [ObservableProperty]
    private string searchText;

    [ObservableProperty]
    private string visibleText;

    private bool includeBurn;

    [ObservableProperty]
    private IReadOnlyList<LanguageOption> languageOptions;

    [ObservableProperty]
    private SubtitleExportMode mode;

    [ObservableProperty]
    private TranslationProviderId provider;

    [ObservableProperty]
    private string? targetLanguage;

    [ObservableProperty]
    private ChineseScriptConversion.Mode scriptMode;

    [ObservableProperty]
    private bool splitAfterTranslation;

    [ObservableProperty]
    private BatchOutputContainer container;

    [ObservableProperty]
    private BatchNamingStyle naming;

    [ObservableProperty]
    private BatchOutputLocation location;

    [ObservableProperty]
    private bool exportOriginal;

    [ObservableProperty]
    private bool exportTranslated;

    [ObservableProperty]
    private bool exportBilingual;

    [ObservableProperty]
    private bool exportBilingualTranslatedFirst;

    [ObservableProperty]
    private bool editingPortrait;

    [ObservableProperty]
    private double layoutFontSize;

    [ObservableProperty]
    private double layoutPosition;

    [ObservableProperty]
    private bool layoutLimitChars;

    [ObservableProperty]
    private int layoutMaxChars;

    [ObservableProperty]
    private string fontKey;

    [ObservableProperty]
    private SubtitleEmphasisStyle emphasis;

    [ObservableProperty]
    private bool qualityHigh;

    [ObservableProperty]
    private bool qualityBalanced;

    [ObservableProperty]
    private bool qualitySmall;

    [ObservableProperty]
    private BatchSourcePreference sourcePreference;

    [ObservableProperty]
    private BatchProcessingOrder processingOrder;

    [ObservableProperty]
    private bool minDurationEnabled;

    [ObservableProperty]
    private int minDurationSeconds;

    [ObservableProperty]
    private BitmapSource? livePreviewImage;

    [ObservableProperty]
    private string livePreviewCaption;

    [ObservableProperty]
    private string? livePreviewNote;

    [ObservableProperty]
    private bool isLivePreviewBusy;

    [ObservableProperty]
    private BatchRowViewModel? selectedRow;

    private string? previewFocusKey;

    [ObservableProperty]
    private bool layoutExpanded;

    [ObservableProperty]
    private bool outputExpanded;

    [ObservableProperty]
    private bool rulesExpanded;

    private bool isStepLayout;

    protected override void OnLanguageChanged()
    {
        // Language options carry translated labels, so they are rebuilt. The restore note is
        // re-read from its LocText so it shows in the new language.
        RebuildLanguageOptions();
        if (restoreNoteText is not null)
        {
            // restoreNoteText is non-null only while a note is shown. OnRestoreNoteChanged clears
            // it on dismissal, so a dismissed note is not brought back here.
            RestoreNote = (string)restoreNoteText;
        }
        estimateSignature = null;     // 强制重算一次估算
        previewSignature = null;      // 预览里也带着语种名，强制重渲染
        Refresh();
    }

    public BatchSubtitleManager Manager
    {
        get;
    }

    public BatchSubtitleViewModel(BatchSubtitleManager manager, ITranslationCredentialStore credentials)
    {
        Manager = manager;
        this.credentials = credentials;
        sessionStore = new BatchSessionStore(AppPaths.BatchSessionFile);
        // Falls back to the current thread's dispatcher when there is no WPF Application, for
        // example when the view model is built outside a running app.
        dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // Each timer stops itself on its tick, so a restart (Stop then Start) is a debounce.
        refreshTimer = Debounce(TimeSpan.FromMilliseconds(100), Refresh);
        // A session save waits until one second passes without changes, so a burst of edits writes
        // the file once.
        saveTimer = Debounce(TimeSpan.FromSeconds(1), SaveSession);
        estimateTimer = Debounce(TimeSpan.FromMilliseconds(400), () => _ = RecomputeEstimateAsync());
        previewTimer = Debounce(TimeSpan.FromMilliseconds(300), () => _ = RenderPreviewAsync());

        // Start values for the non-nullable observable fields. They are assigned to the backing
        // fields directly, so no change handlers or style writes run during construction.
        filter = "all";
        searchText = visibleText = livePreviewCaption = "";
        fontKey = SubtitleFontCatalog.BundledKey;
        languageOptions = [];
        // Every choice label is a function and not a fixed string, so the text is produced each
        // time it is asked for. The filter keys here are the ones Matches understands.
        FilterChoices =
        [
            new("all", () => Loc.L("全部")),
            new("unfinished", () => Loc.L("没处理完")),
            new("nosub", () => Loc.L("无字幕")),
            new("ready", () => Loc.L("已有字幕")),
            new("prepared", () => Loc.L("待压制")),
            new("done", () => Loc.L("已完成")),
            new("failed", () => Loc.L("失败")),
            new("landscape", () => BatchChoices.DisplayName(VideoOrientation.Landscape)),
            new("portrait", () => BatchChoices.DisplayName(VideoOrientation.Portrait)),
        ];
        ModeChoices = [.. SubtitleExportModes.All.Select(m => new Choice<SubtitleExportMode>(m, () => BatchChoices.ModeName(m)))];
        ProviderChoices = [.. TranslationProviders.All.Select(p => new Choice<TranslationProviderId>(p, () => TranslationProviders.DisplayName(p)))];
        ScriptModeChoices = [.. Enum.GetValues<ChineseScriptConversion.Mode>().Select(m => new Choice<ChineseScriptConversion.Mode>(m, () => ChineseScriptConversion.Title(m)))];
        ContainerChoices = [.. Enum.GetValues<BatchOutputContainer>().Select(c => new Choice<BatchOutputContainer>(c, () => BatchChoices.DisplayName(c)))];
        NamingChoices = [.. Enum.GetValues<BatchNamingStyle>().Select(n => new Choice<BatchNamingStyle>(n, () => BatchChoices.DisplayName(n)))];
        LocationChoices = [.. Enum.GetValues<BatchOutputLocation>().Select(l => new Choice<BatchOutputLocation>(l, () => BatchChoices.DisplayName(l)))];
        // Font choices come from the fonts folder when the view model is built. A font saved in a
        // session that is not among them falls back to the bundled font in LoadStyleIntoFields.
        FontChoices = [.. SubtitleFontCatalog.Discover(AppPaths.FontsDir).Select(f => new Choice<string>(f.Key, () => f.DisplayName))];
        EmphasisChoices = [.. SubtitleEmphasisStyles.All.Select(e => new Choice<SubtitleEmphasisStyle>(e, () => SubtitleEmphasisStyles.DisplayName(e)))];
        SourcePreferenceChoices = [.. Enum.GetValues<BatchSourcePreference>().Select(p => new Choice<BatchSourcePreference>(p, () => BatchChoices.DisplayName(p)))];
        ProcessingOrderChoices = [.. Enum.GetValues<BatchProcessingOrder>().Select(o => new Choice<BatchProcessingOrder>(o, () => BatchChoices.DisplayName(o)))];

        // Uses the settings ThemeService already holds, or loads them if it holds none. Changing
        // IsStepLayout later writes the choice back.
        isStepLayout = (ThemeService.Settings ?? ThemeService.LoadSettings()).BatchPanelLayout == BatchPanelLayout.Step;
        // The manager reports from any thread; Observe only queues a refresh on the UI thread.
        Manager.Changed += Observe;
    }

    /// <summary>
    /// Builds a stopped dispatcher timer that runs the action once per Start. Restarting a running
    /// timer pushes the action back by a full interval.
    /// </summary>
    DispatcherTimer Debounce(TimeSpan interval, Action action)
    {
        // Background priority runs the tick after input and rendering work queued on the same
        // dispatcher.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = interval };
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        return timer;
    }

    /// <summary>主窗口句柄，弹对话框当父窗。</summary>
    public Func<Window?>? OwnerWindow { get; set; }

    /// <summary>请主窗口打开 API 设置（传入当前接口，让设置窗口停在它上面）。</summary>
    public Action<TranslationProviderId>? OpenApiSettingsWindow { get; set; }

    /// <summary>
    /// Only the rows that pass the current filter and search, in manager order. Refresh replaces
    /// the contents whenever the visible sequence changes.
    /// </summary>
    public ObservableCollection<BatchRowViewModel> Rows { get; } = new();

    /// <summary>把界面从会话恢复。由窗口在挂载后唤起；只做一次。</summary>
    public Task ActivateAsync()
    {
        // The first call starts the restore. Later calls, including ones made while the restore is
        // still running, get the same task.
        return activation ??= ActivateCoreAsync();
    }

    /// <summary>还原上次的列表、勾选和设置；还有没处理完的视频时提示继续。</summary>
    private async Task ActivateCoreAsync()
    {
        // Second guard so the restore body runs once, even if it is somehow entered apart from
        // ActivateAsync.
        if (restored)
        {
            return;
        }

        restored = true;

        // A failed load still returns a session to work with. The error is only logged, and the
        // screen starts from whatever Load returned.
        BatchSession session = sessionStore.Load();
        if (sessionStore.LastError is not null)
        {
            AppLog.Write("batch", $"session load: {sessionStore.LastError}");
        }
        // The field is set directly rather than through IncludeBurn, because the setter would call
        // Refresh before the style and list are loaded. The change notice is raised by hand.
        includeBurn = session.IncludeBurn;
        OnPropertyChanged(nameof(IncludeBurn));
        LoadStyleIntoFields(session.Style);
        // With no saved list, only the style is handed to the manager. With a list, RestoreAsync
        // is given the whole session and the fields already loaded from session.Style are left as
        // they are.
        if (!session.HasList)
        {
            Manager.SetStyle(session.Style);
            Refresh();
            return;
        }

        AppLog.Write("batch", $"restoring session: folder={session.Folder ?? "(none)"} externals={session.ExternalFiles.Count} selected={session.SelectedKeys.Count}");
        // Resumes on the UI thread, because the lines after it set bound properties and call
        // Refresh.
        await Manager.RestoreAsync(session).ConfigureAwait(true);

        // Counts selected items that stopped part way, with a subtitle ready or prepared but not
        // yet burned. The same two stages make up the "unfinished" filter.
        int unfinished = Manager.SelectedItems.Count(i => i.Stage is BatchStage.SubtitleReady or BatchStage.Prepared);
        // The note is kept as a LocText, not a string, so OnLanguageChanged can re-translate it.
        // For example, 3 unfinished items produce the message with 3 filled in.
        restoreNoteText = unfinished > 0
            ? LocText.Lf("已恢复上次的列表和设置。还有 {0} 个视频没处理完，点「开始处理」继续。", unfinished)
            : LocText.L("已恢复上次的列表和设置。");
        RestoreNote = (string)restoreNoteText;
        Refresh();
    }

    [RelayCommand]
    private void DismissRestoreNote()
    {
        RestoreNote = null;
    }

    /// <summary>
    /// Stop then Start restarts the one-second wait, so the save happens one second after the last
    /// change.
    /// </summary>
    private void ScheduleSave()
    {
        saveTimer.Stop();
        saveTimer.Start();
    }

    /// <summary>
    /// Saves the manager's snapshot together with the burn checkbox, which the manager does not
    /// hold. Start also calls this directly, so the session is on disk before a run begins.
    /// </summary>
    private void SaveSession()
    {
        if (!sessionStore.Save(Manager.Snapshot(IncludeBurn)))
        {
            AppLog.Write("batch", "session save failed: " + sessionStore.LastError);
        }
    }

    /// <summary>
    /// The one place the bound state is rebuilt from the manager. It must run on the UI thread
    /// because it edits Rows, which is why Observe routes through the dispatcher.
    /// </summary>
    private void Refresh()
    {
        BatchSubtitleManager manager = Manager;
        // Active progress is keyed the same case-insensitive way as rowCache, so a row finds its
        // progress whatever the casing of its key.
        Dictionary<string, BatchActiveProgress> active = manager.ActiveProgress.ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);
        // An empty or whitespace-only search matches every item. Otherwise the trimmed text must
        // appear in the item key, ignoring case.
        string keyword = SearchText.Trim();
        List<BatchItem> visible = manager.Items
            .Where(i => MatchesFilter(i) && (keyword.Length == 0 || i.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // ToList takes a copy of the stale keys first, because removing entries from the
        // dictionary while enumerating its key set would throw.
        foreach (string stale in rowCache.Keys.Except(manager.Items.Select(i => i.Key), StringComparer.OrdinalIgnoreCase).ToList())
        {
            rowCache.Remove(stale);
        }

        // Existing rows are reused and updated in place, so the row objects the view holds stay
        // the same across refreshes and only their properties change.
        List<BatchRowViewModel> rows = visible.Select(item =>
        {
            if (!rowCache.TryGetValue(item.Key, out BatchRowViewModel? row))
            {
                rowCache[item.Key] = row = new BatchRowViewModel(this, item.Key);
            }
            UpdateRow(row, item, active.GetValueOrDefault(item.Key));
            return row;
        }).ToList();

        // The collection is cleared and refilled only when the sequence of rows differs. A
        // progress-only change leaves the collection alone and updates rows through their own
        // properties.
        if (!rows.SequenceEqual(Rows))
        {
            Rows.Clear();
            foreach (BatchRowViewModel row in rows)
            {
                Rows.Add(row);
            }
        }

        // The count line appears only while the filter or search hides something. For example, 12
        // of 40 items visible gives "显示 12 / 40", and 40 of 40 gives an empty string.
        VisibleText = visible.Count != manager.Items.Count ? Loc.Lf("显示 {0} / {1}", visible.Count, manager.Items.Count) : "";
        // An empty property name tells WPF bindings that every property may have changed, so all
        // the derived read-only properties are re-read in one go.
        OnPropertyChanged(string.Empty);
        RefreshCommands();
        // No saving before activation, so a refresh that runs before the session is loaded cannot
        // write an empty state over it.
        if (restored)
        {
            ScheduleSave();
        }
        ScheduleEstimate();
        SchedulePreview();
    }

    /// <summary>
    /// Joins every input that can change the estimate into one string. Each selected item
    /// contributes its key, its stage and whether it has a sibling .srt.
    /// </summary>
    private string EstimateSignature()
    {
        BatchSubtitleManager manager = Manager;
        BatchStyle style = manager.Style;
        // For example, a selected item "a.mp4" that is ready with a sibling file gives
        // "a.mp4:SubtitleReady:1". The entries are joined with "|" in selection order.
        string items = string.Join("|", manager.SelectedItems.Select(i => $"{i.Key}:{i.Stage}:{(i.SiblingSrt != null ? 1 : 0)}"));
        return $"{IncludeBurn}|{style.EffectiveMode}|{style.TargetLanguageName}|{style.Provider}|{style.ScriptMode}|{style.SplitTiming}|{style.Landscape.MaxCharsPerCue}|{style.Portrait.MaxCharsPerCue}|{style.Quality}|{style.Location}|{style.Container}|{style.Naming}|{manager.OutputFolder}|{items}";
    }

    /// <summary>
    /// Starts the 400 ms estimate wait only when the signature has changed since the last scheduled
    /// estimate, so repeated refreshes with the same inputs cost nothing.
    /// </summary>
    private void ScheduleEstimate()
    {
        // No estimate is made during a run. None is made before activation while the list is still
        // empty either.
        if (Manager.IsRunning || !restored && Manager.Items.Count == 0)
        {
            return;
        }
        // The signature is stored before the timer fires, so a refresh during the wait with the
        // same inputs does not restart it.
        string signature = EstimateSignature();
        if (signature == estimateSignature)
        {
            return;
        }
        estimateSignature = signature;
        estimateTimer.Stop();
        estimateTimer.Start();
    }

    /// <summary>
    /// Only the newest estimate may publish. Starting one cancels the previous token, and a result
    /// whose token was cancelled while it was computed is thrown away.
    /// </summary>
    private async Task RecomputeEstimateAsync()
    {
        // The old source is cancelled but not disposed here. Any await still running on it sees
        // the cancellation and returns without publishing.
        estimateCts?.Cancel();
        CancellationTokenSource cts = estimateCts = new CancellationTokenSource();
        try
        {
            BatchRunEstimate estimate = await Manager.EstimateAsync(IncludeBurn, cts.Token, null);
            // Checked after the await as well, because EstimateAsync may finish normally even
            // though a newer estimate has since replaced this one.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            Estimate = estimate;
            AppLog.Write("batch", $"estimate: burn={IncludeBurn} chars={estimate.TranslationCharacters} items={estimate.TranslatedItemCount} langSkipped={estimate.LanguageSkippedItemCount} converted={estimate.ScriptConvertedItemCount} "
                + $"embeddedUnknown={estimate.EmbeddedUnknownCount} burnSec={estimate.BurnSeconds:0.0} bytes={estimate.OutputBytes} free={estimate.FreeBytes} need={estimate.NeededOnTightestVolume} unwritable={estimate.UnwritableFolder ?? "-"} canStart={estimate.CanStart}");
            // Estimate has no setter notice of its own, so the two properties derived from it are
            // raised by hand and the Start command's enabled state is re-evaluated.
            OnPropertyChanged(nameof(EstimateLinesView));
            OnPropertyChanged(nameof(StartBlockReason));
            RefreshCommands();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Write("batch", "estimate failed: " + ex.Message);
        }
    }

    public BatchRunEstimate? Estimate { get; private set; }

    /// <summary>
    /// Plan lines for the panel. The list is empty during a run or when nothing would be processed,
    /// and the block reason is left out because StartBlockReason shows it separately.
    /// </summary>
    public IReadOnlyList<PlanLine> EstimateLinesView
    {
        get
        {
            BatchRunEstimate? estimate = Estimate;
            if (estimate is null || Manager.IsRunning || Manager.ActionableCount(IncludeBurn) <= 0)
            {
                return Array.Empty<PlanLine>();
            }
            return EstimateLines(estimate, Manager.Style.Translates, IncludeBurn, false);
        }
    }

    /// <summary>
    /// Builds the estimate panel lines from top to bottom. The tone strings chosen here
    /// ("secondary", "success", "warning", "danger", "muted") are what the view uses for colour.
    /// </summary>
    public static IReadOnlyList<PlanLine> EstimateLines(BatchRunEstimate e, bool translates, bool includeBurn, bool includeBlock = true)
    {
        List<PlanLine> lines = [];
        if (translates)
        {
            lines.Add(new PlanLine(Loc.Lf("待翻译 {0:N0} 字符（{1} 个视频）", e.TranslationCharacters, e.TranslatedItemCount), "secondary"));
            if (e.LanguageSkippedItemCount > 0)
            {
                lines.Add(new PlanLine(Loc.Lf("其中 {0} 个视频已是目标语言，会跳过翻译（省下约 {1:N0} 字符）。", e.LanguageSkippedItemCount, e.LanguageSkippedCharacters), "success"));
            }
            if (e.ScriptConvertedItemCount > 0)
            {
                lines.Add(new PlanLine(Loc.Lf("{0} 个视频只需简繁转换，不花翻译额度。", e.ScriptConvertedItemCount), "success"));
            }
            if (e.EmbeddedUnknownCount > 0)
            {
                lines.Add(new PlanLine(Loc.Lf("另有 {0} 个视频使用内嵌字幕，字符数未计入，实际翻译量会更多。", e.EmbeddedUnknownCount), "warning"));
            }
        }
        // The burn line appears only when burning is on and the estimate expects output. When free
        // space is unknown, the line says space could not be checked instead of showing a size.
        if (includeBurn && e.OutputBytes > 0L)
        {
            string free = e.FreeBytes is long freeBytes
                ? Loc.Lf(" · {0} 可用 {1}", e.TightestVolume, BatchRunEstimate.FormatBytes(freeBytes))
                : Loc.L(" · 查不到可用空间");
            lines.Add(new PlanLine(Loc.Lf("预计压制耗时 {0} · 产物约 {1}{2}", BatchRunEstimate.FormatDuration(e.BurnSeconds), BatchRunEstimate.FormatBytes(e.OutputBytes), free), "secondary"));
        }
        // BlockReason is shown only when the caller asks for it. The disclaimer line that follows
        // is always the last entry.
        if (includeBlock && e.BlockReason is string block)
        {
            lines.Add(new PlanLine(block, "danger"));
        }
        lines.Add(new PlanLine(Loc.L("耗时和体积为估算值，仅供参考。"), "muted"));
        return lines;
    }

    /// <summary>
    /// Copies one item's state onto its row. Refresh calls it for every visible item on every pass,
    /// so each assignment here must be cheap and repeatable.
    /// </summary>
    private void UpdateRow(BatchRowViewModel row, BatchItem item, BatchActiveProgress? active)
    {
        row.FileName = item.FileName;
        // External files show their folder. Folder items show their key only when it differs from
        // the bare file name, and null otherwise.
        row.SubLine = item.IsExternal ? Path.GetDirectoryName(item.Path) : item.Key == item.FileName ? null : item.Key;
        (row.OrientationText, row.OrientationTone) = item.Orientation switch
        {
            VideoOrientation.Landscape => (Loc.Lf("横屏 {0}", item.ResolutionLabel), "muted"),
            VideoOrientation.Portrait => (Loc.Lf("竖屏 {0}", item.ResolutionLabel), "accent"),
            _ => (item.Stage == BatchStage.Failed ? "" : Loc.L("画幅未知"), "warning"),
        };
        (row.StageText, row.StageTone, row.StageToolTip) = StageLabel(item);
        row.IsFailed = item.Stage == BatchStage.Failed;
        // A failure message is split at the first blank line. Only the part after it becomes
        // FailureDetail, so "headline\n\ndetail\n\nmore" gives "detail\n\nmore" and a message with
        // no blank line gives no detail.
        string[]? failureParts = item.Stage == BatchStage.Failed
            ? item.FailureMessage?.ToString().Split("\n\n", 2, StringSplitOptions.None)
            : null;
        row.FailureDetail = failureParts is { Length: 2 } ? failureParts[1].Trim() : null;
        row.Progress = active?.Fraction;
        // For example, a label "翻译" with fraction 0.42 reads "翻译 42%". Without a fraction only the
        // label is shown, and with no active progress the text is empty.
        row.ProgressText = active is null
            ? ""
            : (string)(active.Label + (active.Fraction is double fraction ? $" {fraction:P0}" : ""));
        // Preview marking is reset to false on every refresh.
        row.IsPreviewing = false;
        // The checkbox is set from the manager's selection. User clicks go the other way, through
        // SetChecked.
        row.SetCheckedSilently(Manager.IsSelected(item.Key));

        // Badges are built in a fixed order. The list is assigned only when it differs from the
        // current one, so an unchanged row raises no Badges change.
        List<BatchBadge> badges = [];
        if (item.IsExternal)
        {
            badges.Add(new BatchBadge(Loc.L("外部"), Loc.L("直接加入的视频，重新扫描时会保留"), "accent"));
        }
        if (item.SkipNote is not null)
        {
            badges.Add(new BatchBadge(Loc.Lf("原文已是 {0}，未翻译", item.SkipLanguageName), (string)item.SkipNote, "neutral"));
        }
        if (item.ConversionNote is BatchNote conversionNote)
        {
            badges.Add(new BatchBadge((string)conversionNote.Badge, (string)conversionNote.Detail, "neutral"));
        }
        if (item.RecognizedNote is LocText recognizedNote)
        {
            badges.Add(new BatchBadge(Manager.RecognitionUsesBreezeWhisper ? Loc.L("BreezeWhisper 识别") : Loc.L("本机识别"), (string)recognizedNote, "accent"));
        }
        if (item.ContainerNote is BatchNote containerNote)
        {
            badges.Add(new BatchBadge((string)containerNote.Badge, (string)containerNote.Detail, "warning"));
        }
        if (item.ExportNote is BatchNote exportNote)
        {
            badges.Add(new BatchBadge((string)exportNote.Badge, (string)exportNote.Detail, "danger"));
        }
        if (item.Stage == BatchStage.NoSubtitle && item.HasOnlyGraphicSubtitles)
        {
            badges.Add(new BatchBadge(Loc.L("只有图形字幕"), BatchSubtitleManager.GraphicOnlyReason, "warning"));
        }
        if (item.Stage == BatchStage.NoSubtitle && item.HasUnreadableSibling)
        {
            badges.Add(new BatchBadge(Loc.L("同名字幕读不到"), Loc.L("视频旁边的同名 .srt 打不开。关掉占用它的程序或检查文件权限后，点「重新扫描」。"), "warning"));
        }
        if (item.Stage == BatchStage.SubtitleReady && item.EmbeddedTrack is StreamInfo track)
        {
            badges.Add(new BatchBadge(
                Loc.L("内嵌字幕"),
                Loc.Lf("使用视频内的第 {0} 条字幕轨（{1}{2}）。", track.Index, track.CodecName, track.Language is string language ? " · " + language : ""),
                "neutral"));
        }
        if (!badges.SequenceEqual(row.Badges))
        {
            row.Badges = badges;
        }
    }

    /// <summary>
    /// Returns the status text, colour tone and tooltip for an item's stage. Prepared and Done ask
    /// the resolver for the file path to show as the tooltip.
    /// </summary>
    private (string Text, string Tone, string ToolTip) StageLabel(BatchItem item)
    {
        bool originalOnly = Manager.Style.EffectiveMode == SubtitleExportMode.OriginalOnly;
        switch (item.Stage)
        {
            case BatchStage.NoSubtitle:
                return (Loc.L("无字幕 · 待识别"), "warning", BatchSubtitleManager.NoSubtitleReason);
            case BatchStage.SubtitleReady:
                return (item.EmbeddedTrack != null ? Loc.L("已有字幕（内嵌）") : Loc.L("已有字幕"), "neutral", item.SiblingSrt ?? Loc.L("视频内嵌的字幕轨"));
            case BatchStage.Preparing:
                // Preparing reads as recognition when the item has no subtitle source, as plain
                // processing in original-only mode, and as translation otherwise.
                return (!item.HasSubtitleSource ? Loc.L("识别中…") : originalOnly ? Loc.L("处理中…") : Loc.L("翻译中…"), "accent", "");
            case BatchStage.Prepared:
                return (item.SkipNote is not null || originalOnly ? Loc.L("字幕已就绪，待压制") : Loc.L("已翻译，待压制"), "neutral", Manager.Resolver.PreparedSrtPath(item, Manager.Style.EffectiveMode));
            case BatchStage.Burning:
                return (Loc.L("压制中…"), "accent", "");
            case BatchStage.Done:
                return (Loc.L("已完成"), "success", Manager.Resolver.ExistingBurned(item, Manager.Style.EffectiveMode) ?? "");
            // Failed and any stage not listed above land here. The headline is the text before the
            // first blank line, and the tooltip is the full message.
            default:
                string message = item.FailureMessage is LocText failure ? (string)failure : Loc.L("失败");
                string headline = message.Split("\n\n", 2, StringSplitOptions.None)[0];
                return (headline, "danger", item.FailureMessage is LocText detail ? (string)detail : "");
        }
    }

    public IReadOnlyList<Choice<string>> FilterChoices { get; }

    private bool MatchesFilter(BatchItem i)
    {
        return Matches(Filter, i);
    }

    /// <summary>
    /// Filter keys match the FilterChoices list. "all", null and any unknown key match every item,
    /// and orientation filters ignore stage.
    /// </summary>
    private static bool Matches(string? kind, BatchItem i)
    {
        return kind switch
        {
            "nosub" => i.Stage == BatchStage.NoSubtitle,
            "ready" => i.Stage == BatchStage.SubtitleReady,
            "prepared" => i.Stage == BatchStage.Prepared,
            "done" => i.Stage == BatchStage.Done,
            "failed" => i.Stage == BatchStage.Failed,
            "landscape" => i.Orientation == VideoOrientation.Landscape,
            "portrait" => i.Orientation.GetValueOrDefault() == VideoOrientation.Portrait,
            "unfinished" => i.Stage is BatchStage.SubtitleReady or BatchStage.Prepared,
            _ => true,
        };
    }

    internal void SetChecked(string key, bool value)
    {
        Manager.SetSelected(key, value);
    }

    [RelayCommand]
    private void SelectAllVisible()
    {
        Manager.SetSelection(Rows.Select(r => r.Key), true);
    }

    [RelayCommand]
    private void SelectNoneVisible()
    {
        Manager.SetSelection(Rows.Select(r => r.Key), false);
    }

    /// <summary>
    /// Replaces the whole selection with every item of that kind, including items hidden by the
    /// current filter or search. The two visible-only commands above use Rows instead.
    /// </summary>
    [RelayCommand]
    private void SelectOnly(string kind)
    {
        Manager.ReplaceSelection(Manager.Items.Where(i => Matches(kind, i)).Select(i => i.Key).ToList());
    }

    /// <summary>
    /// Idle also covers a finished scan that left no items and no folder, so an empty list after
    /// scanning shows as idle and not as ready.
    /// </summary>
    public bool IsIdle => Manager.ScanState == BatchScanState.Idle
        || Manager.ScanState == BatchScanState.Ready && Manager.Items.Count == 0 && Manager.Folder == null;

    public bool IsScanning => Manager.ScanState == BatchScanState.Scanning;

    public bool IsScanFailed => Manager.ScanState == BatchScanState.Failed;

    /// <summary>
    /// Ready means neither idle, scanning nor failed.
    /// </summary>
    public bool IsReady => !IsIdle && !IsScanning && !IsScanFailed;

    public string ScanMessage => (string)Manager.ScanMessage;

    /// <summary>
    /// ScanProgress is a pair (done, total). Before the pair exists the text says the folder is
    /// being scanned, and after it reads, for example, "正在读取媒体信息 3/12".
    /// </summary>
    public string ScanProgressText
    {
        get
        {
            if (Manager.ScanProgress is not { } progress)
            {
                return Loc.L("正在扫描文件夹…");
            }
            return Loc.Lf("正在读取媒体信息 {0}/{1}", progress.Item1, progress.Item2);
        }
    }

    public double ScanFraction
    {
        get
        {
            // A zero total leaves the fraction at 0 instead of dividing by zero. For example (3,
            // 12) gives 0.25.
            if (Manager.ScanProgress is { Item2: > 0 } progress)
            {
                return (double)progress.Item1 / progress.Item2;
            }
            return 0d;
        }
    }

    public bool ScanHasTotal => Manager.ScanProgress is { Item2: > 0 };

    /// <summary>
    /// Shows the scanned folder when there is one. With only dropped or added files it names how
    /// many there are, and with nothing at all it is empty.
    /// </summary>
    public string HeaderLine
    {
        get
        {
            string? folder = Manager.Folder;
            if (folder is not null)
            {
                return folder;
            }
            if (Manager.Items.Count <= 0)
            {
                return "";
            }
            return Loc.Lf("直接加入的 {0} 个视频", Manager.Items.Count);
        }
    }

    public bool HasFolder => Manager.Folder != null;

    public bool IsBusy => Manager.IsRunning;

    public bool IsNotBusy => !Manager.IsRunning;

    [RelayCommand]
    private async Task ChooseFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = Loc.L("选择要批量处理字幕的文件夹"),
        };
        // A cancelled dialog scans nothing. The dialog is owned by the main window when
        // OwnerWindow supplies one.
        if (dialog.ShowDialog(OwnerWindow?.Invoke()) != true)
        {
            return;
        }
        AppLog.Write("batch", "scan folder " + dialog.FolderName);
        await Manager.ScanAsync(dialog.FolderName, null);
    }

    [RelayCommand]
    private async Task AddVideos()
    {
        // Builds a semicolon list of wildcards from the known extensions. If the list were "mp4"
        // and "mkv", the result would be "*.mp4;*.mkv".
        string patterns = string.Join(";", BatchSubtitleManager.VideoExtensions.Select(e => "*." + e));
        OpenFileDialog dialog = new()
        {
            Title = Loc.L("加入视频"),
            Multiselect = true,
            Filter = Loc.Lf("视频|{0}|所有文件|*.*", patterns),
        };
        if (dialog.ShowDialog(OwnerWindow?.Invoke()) != true)
        {
            return;
        }
        // FilesArriving is raised before the add starts, both here and in AcceptDroppedAsync.
        FilesArriving?.Invoke();
        await Manager.AddFilesAsync(dialog.FileNames, null);
    }

    public Task AcceptDroppedAsync(IEnumerable<string> paths)
    {
        // Drops during a run are ignored and complete at once, so the caller can await them the
        // same way.
        if (Manager.IsRunning)
        {
            return Task.CompletedTask;
        }
        FilesArriving?.Invoke();
        return Manager.AcceptDroppedAsync(paths);
    }

    public Action? FilesArriving { get; set; }

    [RelayCommand]
    private Task Rescan()
    {
        return Manager.RescanAsync();
    }

    [RelayCommand]
    private void CancelScan()
    {
        Manager.CancelScan();
    }

    [RelayCommand]
    private void Clear()
    {
        Manager.Clear();
        RestoreNote = null;
    }

    [RelayCommand]
    private void RemoveItem(BatchRowViewModel row)
    {
        Manager.RemoveItem(row.Key);
    }

    [RelayCommand]
    private void RevealItem(BatchRowViewModel row)
    {
        BatchItem? item = Manager.Items.FirstOrDefault(i => i.Key == row.Key);
        if (item is not null)
        {
            RevealPath(item.Path);
        }
    }

    private static void RevealPath(string path)
    {
        try
        {
            // Explorer's /select switch opens the folder with the file highlighted. The path is
            // quoted so spaces survive, and a failed start is only logged.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch (Exception ex)
        {
            AppLog.Write("batch", "reveal failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Parts are separated by three spaces. The no-subtitle and failed counts are added only when
    /// non-zero, while the others always appear.
    /// </summary>
    public string CountsLine
    {
        get
        {
            BatchSubtitleManager manager = Manager;
            List<string> parts =
            [
                Loc.Lf("共 {0} 个视频", manager.Items.Count),
                Loc.Lf("已完成 {0}", manager.DoneCount),
            ];
            if (manager.NoSubtitleCount > 0)
            {
                parts.Add(Loc.Lf("无字幕 {0}", manager.NoSubtitleCount));
            }
            if (manager.FailedCount > 0)
            {
                parts.Add(Loc.Lf("失败 {0}", manager.FailedCount));
            }
            parts.Add(Loc.Lf("横屏 {0}", manager.Items.Count(i => i.Orientation == VideoOrientation.Landscape)));
            parts.Add(Loc.Lf("竖屏 {0}", manager.Items.Count(i => i.Orientation.GetValueOrDefault() == VideoOrientation.Portrait)));
            parts.Add(Loc.Lf("已勾选 {0}", manager.SelectedKeys.Count));
            return string.Join("   ", parts);
        }
    }

    public int FailedCount => Manager.FailedCount;

    /// <summary>
    /// The retry affordances stay hidden during a run even when failures exist.
    /// </summary>
    public bool HasFailures => Manager.FailedCount > 0 && !Manager.IsRunning;

    /// <summary>
    /// No headline during a run, before any run, or for an empty summary.
    /// </summary>
    public string? SummaryLine
    {
        get
        {
            BatchRunSummary? summary = Manager.LastSummary;
            if (summary is null || summary.IsEmpty || Manager.IsRunning)
            {
                return null;
            }
            return summary.Headline;
        }
    }

    public string SummaryTone
    {
        get
        {
            BatchRunSummary? summary = Manager.LastSummary;
            // Green unless the last run had failures or was stopped. With no summary at all the
            // tone is also "success".
            if (summary is null || summary.Failed <= 0 && !summary.WasStopped)
            {
                return "success";
            }
            return "warning";
        }
    }

    [RelayCommand]
    private void DismissSummary()
    {
        Manager.DismissSummary();
    }

    [RelayCommand]
    private void OpenOutputFolder()
    {
        string? folder = Manager.OutputFolder;
        // Explorer is opened only when the folder exists, so a folder that was never created or
        // was removed does nothing.
        if (folder != null && Directory.Exists(folder))
        {
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }
    }

    public bool OutputFolderExists
    {
        get
        {
            string? folder = Manager.OutputFolder;
            // The open-folder button is offered only for the subfolder output location and only
            // once that folder exists.
            return folder != null && Directory.Exists(folder) && Manager.Style.Location == BatchOutputLocation.Subfolder;
        }
    }

    /// <summary>
    /// The run panel needs both a running batch and at least one phase row to draw.
    /// </summary>
    public bool ShowRunPanel => Manager.IsRunning && Manager.RunProgress?.Rows is { Count: > 0 };

    public bool RecognizesThisRun => Manager.RecognizesThisRun;

    public string PhaseHeadline
    {
        get
        {
            BatchRunProgress? progress = Manager.RunProgress;
            if (progress is null || progress.Rows.Count == 0)
            {
                return "";
            }
            // When no phase is current, the last phase is named. For example, 4 phases with no
            // current index read "阶段 4 / 4".
            int index = progress.CurrentIndex ?? progress.Rows.Count - 1;
            return Loc.Lf("阶段 {0} / {1}  {2}", index + 1, progress.Rows.Count, progress.Title(progress.Rows[index].Phase));
        }
    }

    public IReadOnlyList<PhaseChip> PhaseChips
    {
        get
        {
            BatchRunProgress? progress = Manager.RunProgress;
            if (progress is null)
            {
                return Array.Empty<PhaseChip>();
            }
            int? current = progress.CurrentIndex;
            // Each chip shows ✓ and success for a finished phase, ● and accent for the current
            // one, and ○ and muted for the rest. A done/total count goes with each.
            return [.. progress.Rows.Select((r, i) => new PhaseChip(
                (r.IsFinished ? "✓ " : i == current ? "● " : "○ ") + progress.Title(r.Phase),
                $"{r.Done}/{r.Total}",
                r.IsFinished ? "success" : i == current ? "accent" : "muted"))];
        }
    }

    public IReadOnlyList<ActiveLine> ActiveLines
    {
        get
        {
            // One line per file in progress. A missing fraction shows as an indeterminate bar at 0
            // with no percentage.
            return [.. Manager.ActiveProgress.Select(a => new ActiveLine(
                Loc.Lf("当前：{0}", Path.GetFileName(a.Key)),
                (string)a.Label,
                a.Fraction.GetValueOrDefault(),
                !a.Fraction.HasValue,
                a.Fraction is double fraction ? $"{fraction:P0}" : ""))];
        }
    }

    public double OverallFraction
    {
        get
        {
            BatchRunProgress? progress = Manager.RunProgress;
            // With no progress or no steps the bar is empty. Otherwise, for example, 5 of 20 steps
            // gives 0.25.
            if (progress is null || progress.TotalSteps <= 0)
            {
                return 0d;
            }
            return (double)progress.DoneSteps / progress.TotalSteps;
        }
    }

    public string OverallText
    {
        get
        {
            BatchRunProgress? progress = Manager.RunProgress;
            if (progress is null)
            {
                return "";
            }
            return Loc.Lf("{0} / {1} 步", progress.DoneSteps, progress.TotalSteps);
        }
    }

    public bool IsPaused => Manager.IsPaused;

    public bool IsStopping => Manager.IsStopping;

    public string PauseButtonText => Manager.IsPaused ? Loc.L("继续") : Loc.L("暂停");

    public string StopButtonText => Manager.IsStopping ? Loc.L("正在停止…") : Loc.L("停止");

    /// <summary>
    /// Tells the user whether the manager managed to keep the computer awake for the run.
    /// </summary>
    public string SleepText => Manager.IsPreventingSleep
        ? Loc.L("处理期间电脑不会自动睡眠")
        : Loc.L("无法阻止电脑睡眠，长时间无操作可能中断处理");

    [RelayCommand]
    private void TogglePause()
    {
        if (Manager.IsPaused)
        {
            Manager.Resume();
            return;
        }
        Manager.Pause();
    }

    [RelayCommand]
    private void Stop()
    {
        Manager.Stop();
    }

    public bool IncludeBurn
    {
        get => includeBurn;
        set
        {
            // Refresh runs only on a real change. Because the estimate signature includes this
            // flag, the cost estimate is recomputed.
            if (SetProperty(ref includeBurn, value))
            {
                Refresh();
            }
        }
    }

    public int StartCount => Manager.ActionableCount(IncludeBurn);

    public string StartText => Loc.Lf("开始处理（{0} 个）", StartCount);

    /// <summary>
    /// The manager's own reason wins. The estimate's block reason, such as too little disk space,
    /// is used only when the manager has none, nothing is running and there is something to start.
    /// </summary>
    public string? StartBlockReason
    {
        get
        {
            string? reason = Manager.StartBlockReason(IncludeBurn);
            if (reason is null && !Manager.IsRunning && StartCount != 0)
            {
                return Estimate?.BlockReason;
            }
            return reason;
        }
    }

    public string ReburnText => Loc.Lf("重新压制（{0} 个）：只重烧，不花翻译额度", Manager.SelectedDoneCount);

    public string ForceText => Loc.Lf("强制重新处理（{0} 个）：重新翻译，会再花额度", Manager.SelectedReprocessableCount);

    /// <summary>
    /// Describes what goes on screen for the current mode. Any mode other than original-only and
    /// translated-only is described as bilingual.
    /// </summary>
    private string ContentDescription => Manager.Style.EffectiveMode switch
    {
        SubtitleExportMode.OriginalOnly => Loc.L("原文"),
        SubtitleExportMode.TranslatedOnly => Loc.Lf("{0} 译文", Manager.Style.TargetLanguageName),
        _ => Loc.Lf("原文 + {0} 双语", Manager.Style.TargetLanguageName),
    };

    public string BurnCheckText => IncludeBurn
        ? Loc.Lf("压制进视频（烧入{0}）", ContentDescription)
        : Loc.L("压制进视频");

    public IReadOnlyList<PlanLine> PlanLines
    {
        get
        {
            List<PlanLine> lines = [new PlanLine(Loc.Lf("将生成：{0}字幕文件", ContentDescription), "secondary")];
            lines.Add(new PlanLine(IncludeBurn ? Loc.Lf("并压制进视频，画面上是{0}", ContentDescription) : Loc.L("不压制视频"), "secondary"));
            // An original-only style adds a line saying no translation quota is spent.
            if (!Manager.Style.Translates)
            {
                lines.Add(new PlanLine(Loc.L("仅原文：不翻译，不花翻译额度"), "success"));
            }
            if (Manager.IsCheckingRecognition)
            {
                lines.Add(new PlanLine(Manager.RecognitionUsesBreezeWhisper ? Loc.L("正在检测 BreezeWhisper…（未运行时会自动打开）") : Loc.L("正在检查识别模型…"), "accent"));
            }
            else if (Manager.SelectedNoSubtitleCount > 0)
            {
                lines.Add(new PlanLine(Manager.RecognitionUsesBreezeWhisper
                    ? Loc.Lf("其中 {0} 个没有字幕，会先用 BreezeWhisper 识别（需已安装，否则跳过）", Manager.SelectedNoSubtitleCount)
                    : Loc.Lf("其中 {0} 个没有字幕，会先在本机识别生成字幕", Manager.SelectedNoSubtitleCount), "warning"));
            }
            // MediaInfo with more than one audio stream in any selected item adds a note that the
            // output keeps only the default track.
            if (Manager.SelectedItems.Any(i => i.Media is MediaInfo media && media.AudioStreams.Count() > 1))
            {
                lines.Add(new PlanLine(Loc.L("有视频带多条音轨：成品只保留默认音轨"), "muted"));
            }
            return lines;
        }
    }

    /// <summary>
    /// The Start command is enabled only through CanStart, and RefreshCommands re-evaluates it
    /// whenever the state may have changed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        RestoreNote = null;
        SaveSession();
        // Unfinished items already have a subtitle, so they are the ones a burn would put on
        // screen and the ones the style check previews.
        List<BatchItem> pending = Manager.SelectedItems.Where(i => i.Stage is BatchStage.SubtitleReady or BatchStage.Prepared).ToList();
        // With a burn over pending items, the style dialog runs its own estimate, so the separate
        // estimate check in the else branch is not needed there.
        if (IncludeBurn && pending.Count > 0)
        {
            if (!ConfirmStyle(pending, true))
            {
                return;
            }
        }
        else
        {
            // An estimate is made fresh instead of trusting the debounced one, so a block reason
            // that appeared in the last moments still stops the run.
            BatchRunEstimate estimate = await Manager.EstimateAsync(IncludeBurn, default, null);
            Estimate = estimate;
            if (estimate.BlockReason is string block)
            {
                ThemedDialog.Warn(block, Loc.L("不能开始处理"));
                Refresh();
                return;
            }
        }
        // Missing local models are offered for download first. If the user cancels, nothing
        // starts.
        if (!EnsureLocalModels())
        {
            return;
        }
        await Manager.StartAsync(IncludeBurn);
    }

    private bool CanStart()
    {
        return !Manager.IsRunning && StartCount > 0 && StartBlockReason == null;
    }

    /// <summary>
    /// Shows the style check dialog unless the user opted out earlier this session. When reburn is
    /// true, the estimate covers only the given candidates and the translation part is hidden,
    /// because reburning does not translate.
    /// </summary>
    private bool ConfirmStyle(IReadOnlyList<BatchItem> candidates, bool includeBurn, bool reburn = false)
    {
        if (skipStyleCheckThisSession)
        {
            return true;
        }
        StyleCheckWindow window = new(
            OwnerWindow?.Invoke(),
            BurnHeadline,
            SettingRows(),
            Manager.Style.Translates && !reburn,
            ct => Manager.EstimateAsync(includeBurn, ct, reburn ? candidates : null),
            ct => Manager.StylePreviewSamplesAsync(candidates, ct));
        bool confirmed = window.ShowDialog() == true;
        // The opt-out takes effect only when the user confirmed. Cancelling with the box ticked
        // still shows the dialog next time.
        if (confirmed && window.SkipRestOfSession)
        {
            skipStyleCheckThisSession = true;
        }
        AppLog.Write("batch", "style check: " + (confirmed ? "confirmed" : "cancelled") + (skipStyleCheckThisSession ? " (skip rest of session)" : ""));
        return confirmed;
    }

    public string BurnHeadline
    {
        get
        {
            BatchStyle style = Manager.Style;
            // The fallback arm covers the remaining mode and labels it as translation above and
            // original below.
            string content = style.EffectiveMode switch
            {
                SubtitleExportMode.OriginalOnly => Loc.L("原文字幕（不翻译）"),
                SubtitleExportMode.TranslatedOnly => Loc.Lf("{0} 译文", style.TargetLanguageName),
                SubtitleExportMode.Bilingual => Loc.Lf("双语：原文在上、{0} 译文在下", style.TargetLanguageName),
                _ => Loc.Lf("双语：{0} 译文在上、原文在下", style.TargetLanguageName),
            };
            return Loc.Lf("将烧入画面：{0}", content);
        }
    }

    /// <summary>
    /// Rows for the style check dialog, in a fixed order. The translation rows appear only when the
    /// style translates.
    /// </summary>
    private IReadOnlyList<SettingRow> SettingRows()
    {
        BatchStyle style = Manager.Style;
        List<SettingRow> rows = [];
        if (style.IsModeDowngraded)
        {
            rows.Add(new SettingRow(Loc.L("注意"), Loc.L("断句时机为「翻译后」时不能用双语，只出译文")));
        }
        rows.Add(new SettingRow(Loc.L("字幕内容"), BatchChoices.ModeName(style.EffectiveMode)));
        if (style.Translates)
        {
            rows.Add(new SettingRow(Loc.L("目标语言"), style.TargetLanguageName));
            rows.Add(new SettingRow(Loc.L("翻译服务"), TranslationProviders.DisplayName(style.Provider)));
        }
        rows.Add(new SettingRow(Loc.L("字体"), Manager.FontFor(style)?.DisplayName ?? Loc.L("内置思源黑体")));
        rows.Add(new SettingRow(Loc.L("描边 / 背景"), SubtitleEmphasisStyles.DisplayName(style.Emphasis)));
        rows.Add(new SettingRow(Loc.L("断句时机"), BatchChoices.DisplayName(style.SplitTiming)));
        rows.Add(new SettingRow(Loc.L("输出画质"), BatchChoices.DisplayName(style.Quality)));
        rows.Add(new SettingRow(Loc.L("成品容器"), BatchChoices.DisplayName(style.Container)));
        rows.Add(new SettingRow(Loc.L("处理顺序"), BatchChoices.DisplayName(style.ProcessingOrder)));
        // The Korean font warning goes to the very top, above the bilingual downgrade note if both
        // apply.
        if (KoreanWarning is string warning)
        {
            rows.Insert(0, new SettingRow(Loc.L("注意"), warning));
        }
        return rows;
    }

    [RelayCommand(CanExecute = nameof(CanReburn))]
    private async Task Reburn()
    {
        // A reburn needs two confirmations: a plain yes/no, then the style check limited to
        // selected items that are done.
        if (!Confirm(Loc.Lf("按当前样式和画质重新压制勾选中已完成的 {0} 个视频？\n\n不重新翻译，不花翻译额度。新成品生成后，旧成品移到回收站。", Manager.SelectedDoneCount), Loc.L("重新压制")))
        {
            return;
        }
        if (!ConfirmStyle(Manager.SelectedItems.Where(i => i.Stage == BatchStage.Done).ToList(), true, true))
        {
            return;
        }
        await Manager.ReburnSelectedAsync();
    }

    private bool CanReburn()
    {
        return !Manager.IsRunning && Manager.SelectedDoneCount > 0;
    }

    /// <summary>
    /// Forced reprocessing spends translation quota again, so it asks first and then makes sure
    /// local models are present.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanForce))]
    private async Task ForceReprocess()
    {
        if (!Confirm(Loc.Lf("按当前设置重新处理勾选中的 {0} 个视频（重新翻译并重新压制）？\n\n会再花一次翻译额度。旧的成品字幕和视频会移到回收站。", Manager.SelectedReprocessableCount), Loc.L("强制重新处理")))
        {
            return;
        }
        if (!EnsureLocalModels())
        {
            return;
        }
        await Manager.ForceReprocessSelectedAsync();
    }

    private bool CanForce()
    {
        return !Manager.IsRunning && Manager.SelectedReprocessableCount > 0;
    }

    [RelayCommand(CanExecute = nameof(CanRetryAll))]
    private Task RetryFailed()
    {
        if (!EnsureLocalModels())
        {
            return Task.CompletedTask;
        }
        return Manager.RetryFailedAsync();
    }

    private bool CanRetryAll()
    {
        return !Manager.IsRunning && Manager.FailedCount > 0;
    }

    [RelayCommand]
    private Task RetryItem(BatchRowViewModel row)
    {
        // A single retry is ignored during a run or when the needed models are not downloaded, and
        // then returns a completed task.
        if (!Manager.IsRunning && EnsureLocalModels())
        {
            return Manager.RetryItemAsync(row.Key);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Collects the local models the selected work needs. Nothing is needed when the BreezeWhisper
    /// backend is in use or no step runs locally, and then it returns true at once.
    /// </summary>
    private bool EnsureLocalModels()
    {
        List<LocalModelId> needed = [];
        // Recognition is needed only when some selected item has no subtitle. The model follows
        // BreezeWhisper's remembered choice when one exists.
        if (Manager.SelectedNoSubtitleCount > 0 && !LocalAIBackend.UsesBreezeWhisper)
        {
            needed.Add(LocalModels.InitialTranscriptionModel(BreezeWhisperService.RememberedChoice()?.Model));
        }
        if (Manager.Style.Translates && Manager.Style.Provider == TranslationProviderId.HyMT2 && !LocalAIBackend.UsesBreezeWhisper)
        {
            needed.Add(LocalModelId.HyMT2);
        }
        if (needed.Count == 0)
        {
            return true;
        }
        // The download window's message depends on what is missing. The translation-only wording
        // is used only when the translation model is the only item in the list.
        bool ready = LocalModelDownloadWindow.EnsureReady(
            OwnerWindow?.Invoke(),
            needed,
            () => needed.Contains(LocalModelId.HyMT2) && needed.Count == 1
                ? Loc.L("批量字幕用 Hy-MT2 离线翻译，要先下载翻译模型，下完自动开始处理。")
                : Loc.L("批量字幕要先下载下面的模型（给没有字幕的视频识别语音 / 离线翻译），下完自动开始处理。"),
            null);
        if (!ready)
        {
            AppLog.Write("batch", "start cancelled: local models not downloaded");
        }
        // Refreshes whatever the outcome, so the credential summary shows a model that may have
        // just finished downloading.
        CredentialsChanged();
        return ready;
    }

    [RelayCommand]
    private void ShowFailedOnly()
    {
        Filter = "failed";
    }

    private bool Confirm(string message, string title)
    {
        return ThemedDialog.Confirm(message, title);
    }

    /// <summary>
    /// Commands with CanExecute methods do not notice manager changes by themselves, so Refresh and
    /// the estimate push a re-evaluation through here.
    /// </summary>
    private void RefreshCommands()
    {
        StartCommand.NotifyCanExecuteChanged();
        ReburnCommand.NotifyCanExecuteChanged();
        ForceReprocessCommand.NotifyCanExecuteChanged();
        RetryFailedCommand.NotifyCanExecuteChanged();
    }

    public IReadOnlyList<Choice<SubtitleExportMode>> ModeChoices { get; }

    public IReadOnlyList<Choice<TranslationProviderId>> ProviderChoices { get; }

    public IReadOnlyList<Choice<ChineseScriptConversion.Mode>> ScriptModeChoices { get; }

    public IReadOnlyList<Choice<BatchOutputContainer>> ContainerChoices { get; }

    public IReadOnlyList<Choice<BatchNamingStyle>> NamingChoices { get; }

    public IReadOnlyList<Choice<BatchOutputLocation>> LocationChoices { get; }

    public IReadOnlyList<Choice<string>> FontChoices { get; }

    public IReadOnlyList<Choice<SubtitleEmphasisStyle>> EmphasisChoices { get; }

    public IReadOnlyList<Choice<BatchSourcePreference>> SourcePreferenceChoices { get; }

    public IReadOnlyList<Choice<BatchProcessingOrder>> ProcessingOrderChoices { get; }

    /// <summary>
    /// The three quality flags act as a radio group. High wins, then Small, and Balanced is used
    /// when neither is set, including when all three are false.
    /// </summary>
    private BatchVideoQuality SelectedQuality
    {
        get
        {
            if (QualityHigh)
            {
                return BatchVideoQuality.High;
            }
            return QualitySmall ? BatchVideoQuality.Small : BatchVideoQuality.Balanced;
        }
    }

    public bool IncludeSubfolders
    {
        get => Manager.IncludeSubfolders;
        set
        {
            if (value == Manager.IncludeSubfolders)
            {
                return;
            }
            AppLog.Write("batch", $"include subfolders -> {value}");
            // The rescan is started without awaiting it. Its progress reaches the view through the
            // manager's change events.
            _ = Manager.SetIncludeSubfoldersAsync(value);
        }
    }

    /// <summary>
    /// Puts every control field into the state of a stored style. suppressStyleWrite stays on until
    /// the end and is cleared in finally, even if a setter throws, so the fields never write back
    /// in between.
    /// </summary>
    private void LoadStyleIntoFields(BatchStyle s)
    {
        suppressStyleWrite = true;
        try
        {
            Mode = s.Mode;
            Provider = s.Provider;
            // OnProviderChanged returns early while writes are suppressed, so the options for the
            // new provider are built here, before the target language is checked against them.
            RebuildLanguageOptions();
            // A saved target that is missing from the options, or that matches only a header, is
            // replaced by the catalog default.
            TargetLanguage = LanguageOptions.Any(o => o.Value == s.TargetLanguageName && !o.IsHeader)
                ? s.TargetLanguageName
                : TranslationLanguageCatalog.Default.DisplayName;
            ScriptMode = s.ScriptMode;
            SplitAfterTranslation = s.SplitTiming == BatchSplitTiming.AfterTranslation;
            Container = s.Container;
            Naming = s.Naming;
            Location = s.Location;
            ExportOriginal = s.AdditionalSrtModes.Contains(SubtitleExportMode.OriginalOnly);
            ExportTranslated = s.AdditionalSrtModes.Contains(SubtitleExportMode.TranslatedOnly);
            ExportBilingual = s.AdditionalSrtModes.Contains(SubtitleExportMode.Bilingual);
            ExportBilingualTranslatedFirst = s.AdditionalSrtModes.Contains(SubtitleExportMode.BilingualTranslatedFirst);
            // A font key that was not discovered in the fonts folder falls back to the bundled
            // font, which WriteStyle stores as a null key.
            FontKey = FontChoices.Any(c => c.Value == s.FontKey) ? s.FontKey : "bundled";
            Emphasis = s.Emphasis;
            QualityHigh = s.Quality == BatchVideoQuality.High;
            QualitySmall = s.Quality == BatchVideoQuality.Small;
            QualityBalanced = s.Quality == BatchVideoQuality.Balanced;
            SourcePreference = s.SourcePreference;
            ProcessingOrder = s.ProcessingOrder;
            MinDurationEnabled = s.MinimumDurationSeconds.HasValue;
            // With no minimum stored, the filter is off and the seconds field still shows the
            // default, ready for when the user turns it on.
            MinDurationSeconds = (int)s.MinimumDurationSeconds.GetValueOrDefault(BatchStyle.DefaultMinimumDuration);
            LoadLayoutFields(s);
        }
        finally
        {
            suppressStyleWrite = false;
        }
    }

    /// <summary>
    /// Loads the font size, position and character limit of the orientation being edited. Landscape
    /// and portrait each keep their own layout in the style.
    /// </summary>
    private void LoadLayoutFields(BatchStyle s)
    {
        BatchLayout layout = s.LayoutFor(EditingPortrait ? VideoOrientation.Portrait : VideoOrientation.Landscape);
        // The previous flag is restored rather than cleared. When called from LoadStyleIntoFields,
        // suppression must stay on until that method finishes.
        bool previous = suppressStyleWrite;
        suppressStyleWrite = true;
        LayoutFontSize = layout.FontSize;
        LayoutPosition = layout.VerticalPosition;
        LayoutLimitChars = layout.MaxCharsPerCue.HasValue;
        LayoutMaxChars = layout.MaxCharsPerCue.GetValueOrDefault(BatchLayout.DefaultMaxChars);
        suppressStyleWrite = previous;
    }

    /// <summary>
    /// Builds a style from every control field and hands it to the manager. The property change
    /// handlers call this, so any single control edit writes the whole style.
    /// </summary>
    private void WriteStyle()
    {
        if (suppressStyleWrite)
        {
            return;
        }
        // The extra subtitle files to export are gathered as a set of modes from the four
        // checkboxes.
        HashSet<SubtitleExportMode> additional = [];
        if (ExportOriginal)
        {
            additional.Add(SubtitleExportMode.OriginalOnly);
        }
        if (ExportTranslated)
        {
            additional.Add(SubtitleExportMode.TranslatedOnly);
        }
        if (ExportBilingual)
        {
            additional.Add(SubtitleExportMode.Bilingual);
        }
        if (ExportBilingualTranslatedFirst)
        {
            additional.Add(SubtitleExportMode.BilingualTranslatedFirst);
        }

        // Values are rounded and clamped before storing. For example, a font size of 23.6 becomes
        // 24 before clamping, and a position of 0.12345 becomes 0.123.
        BatchLayout layout = new()
        {
            FontSize = SubtitleAppearance.ClampFontSize(Math.Round(LayoutFontSize)),
            VerticalPosition = SubtitleAppearance.ClampPosition(Math.Round(LayoutPosition, 3)),
            MaxCharsPerCue = LayoutLimitChars ? Math.Clamp(LayoutMaxChars, BatchLayout.MaxCharsMin, BatchLayout.MaxCharsMax) : null,
        };

        // Starting from the manager's current style keeps fields this view does not edit. These
        // include the other orientation's layout, which the next step leaves untouched.
        BatchStyle style = Manager.Style with
        {
            Mode = Mode,
            Provider = Provider,
            TargetLanguageName = TargetLanguage ?? TranslationLanguageCatalog.Default.DisplayName,
            ScriptMode = ScriptMode,
            SplitTiming = SplitAfterTranslation ? BatchSplitTiming.AfterTranslation : BatchSplitTiming.BeforeTranslation,
            Container = Container,
            Naming = Naming,
            Location = Location,
            AdditionalSrtModes = additional,
            FontKey = FontKey == "bundled" ? null : FontKey,
            Emphasis = Emphasis,
            Quality = SelectedQuality,
            SourcePreference = SourcePreference,
            ProcessingOrder = ProcessingOrder,
            MinimumDurationSeconds = MinDurationEnabled ? (double)Math.Clamp(MinDurationSeconds, 1, 300) : null,
        };
        // Only the layout of the orientation being edited is replaced.
        style = EditingPortrait ? style with { Portrait = layout } : style with { Landscape = layout };

        // SetStyle goes into the manager, whose change event comes back through Observe and
        // Refresh. That round trip updates the hints, summaries and estimate.
        Manager.SetStyle(style);
        AppLog.Write("batch", $"style: mode={style.Mode} target={style.TargetLanguageName} provider={style.Provider} timing={style.SplitTiming} container={style.Container} naming={style.Naming} location={style.Location} "
            + $"land={style.Landscape.FontSize}/{style.Landscape.VerticalPosition}/{style.Landscape.MaxCharsPerCue} port={style.Portrait.FontSize}/{style.Portrait.VerticalPosition}/{style.Portrait.MaxCharsPerCue} "
            + $"font={style.FontKey ?? "bundled"} emphasis={style.Emphasis} quality={style.Quality} source={style.SourcePreference} order={style.ProcessingOrder} minDur={style.MinimumDurationSeconds}");
    }

    /// <summary>
    /// Sets all three quality flags with writes suppressed, then writes once. Without this, each
    /// flag change would write a style with half-updated flags.
    /// </summary>
    private void SetQuality(BatchVideoQuality quality)
    {
        bool previous = suppressStyleWrite;
        suppressStyleWrite = true;
        QualityHigh = quality == BatchVideoQuality.High;
        QualityBalanced = quality == BatchVideoQuality.Balanced;
        QualitySmall = quality == BatchVideoQuality.Small;
        suppressStyleWrite = previous;
        WriteStyle();
    }

    [RelayCommand]
    private void MinDurationDown()
    {
        if (MinDurationEnabled)
        {
            // Steps down by one second but not below 1, which matches the 1 to 300 clamp in
            // WriteStyle. The step buttons do nothing while the filter is off.
            MinDurationSeconds = Math.Max(1, MinDurationSeconds - 1);
        }
    }

    [RelayCommand]
    private void MinDurationUp()
    {
        if (MinDurationEnabled)
        {
            MinDurationSeconds = Math.Min(300, MinDurationSeconds + 1);
        }
    }

    public string QualityHint => BatchChoices.Summary(Manager.Style.Quality);

    public string SourcePreferenceHint => BatchChoices.Summary(Manager.Style.SourcePreference);

    public string ProcessingOrderHint => BatchChoices.Summary(Manager.Style.ProcessingOrder);

    /// <summary>
    /// Reports how the minimum-duration filter stands. For example, with 10 seconds and 3 shorter
    /// items, the count says those 3 were unchecked.
    /// </summary>
    public string MinDurationStatus
    {
        get
        {
            if (!Manager.Style.MinimumDurationSeconds.HasValue)
            {
                return Loc.L("不过滤");
            }
            if (Manager.BelowMinimumDurationCount <= 0)
            {
                return Loc.L("当前列表里没有短于这个时长的视频");
            }
            return Loc.Lf("短于 {0:0} 秒的 {1} 个视频已取消勾选（仍在列表中，可手动勾回）", Manager.Style.MinimumDurationSeconds, Manager.BelowMinimumDurationCount);
        }
    }

    public string RulesSummary
    {
        get
        {
            BatchStyle style = Manager.Style;
            List<string> parts =
            [
                BatchChoices.DisplayName(style.SourcePreference),
                BatchChoices.DisplayName(style.ProcessingOrder),
            ];
            if (style.MinimumDurationSeconds is double minimum)
            {
                parts.Add(Loc.Lf("最短 {0:0} 秒", minimum));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Warns only when a non-bundled font is chosen that lacks Korean glyphs, the style translates,
    /// and the target matches the catalog language "ko".
    /// </summary>
    public string? KoreanWarning
    {
        get
        {
            BatchStyle style = Manager.Style;
            SubtitleFontOption? font = Manager.FontFor(style);
            // A null font means the bundled font, which SettingRows and LayoutSummary name as
            // 内置思源黑体. No warning is given for it.
            if (font is null || font.CoversKorean)
            {
                return null;
            }
            if (!style.Translates || TranslationLanguageCatalog.Match(style.TargetLanguageName)?.Id != "ko")
            {
                return null;
            }
            return Loc.Lf("「{0}」不支持韩文，韩语字幕会显示成方框。请选「内置思源黑体」。", font.DisplayName);
        }
    }

    public string FontHint => Manager.FontFor(Manager.Style)?.Summary ?? "";

    public string EmphasisHint => SubtitleEmphasisStyles.Summary(Manager.Style.Emphasis);

    [RelayCommand]
    private void MaxCharsDown()
    {
        if (LayoutLimitChars)
        {
            LayoutMaxChars = Math.Max(BatchLayout.MaxCharsMin, LayoutMaxChars - 1);
        }
    }

    [RelayCommand]
    private void MaxCharsUp()
    {
        if (LayoutLimitChars)
        {
            LayoutMaxChars = Math.Min(BatchLayout.MaxCharsMax, LayoutMaxChars + 1);
        }
    }

    /// <summary>
    /// Rebuilds the target list as a header, the frequent languages, a second header and the rest.
    /// Each language gets a provider-specific label and a supported flag.
    /// </summary>
    private void RebuildLanguageOptions()
    {
        // Header entries use the reserved values "__h1__" and "__h2__" and are marked as headers.
        // OnTargetLanguageChanged replaces such a value with the default if it is ever picked.
        List<LanguageOption> options = [new LanguageOption("__h1__", Loc.L("—— 常用 ——"), true, true)];
        options.AddRange(TranslationLanguageCatalog.Frequent.Select(l => new LanguageOption(l.DisplayName, l.PickerLabel(Provider), false, l.IsSupportedBy(Provider))));
        options.Add(new LanguageOption("__h2__", Loc.L("—— 其他 ——"), true, true));
        options.AddRange(TranslationLanguageCatalog.Others.Select(l => new LanguageOption(l.DisplayName, l.PickerLabel(Provider), false, l.IsSupportedBy(Provider))));
        LanguageOptions = options;
    }

    public bool Translates => Manager.Style.Translates;

    public bool IsChineseTarget => TranslationLanguageCatalog.Match(Manager.Style.TargetLanguageName)?.IsChinese ?? false;

    /// <summary>
    /// The idiomatic Chinese mode falls back when the provider cannot rewrite Chinese script, and
    /// ScriptModeHint then explains that only the script form is converted.
    /// </summary>
    public bool ScriptModeFallsBack => ScriptMode == ChineseScriptConversion.Mode.Idiomatic && !TranslationProviders.CanRewriteChineseScript(Provider);

    public string ScriptModeHint
    {
        get
        {
            if (!ScriptModeFallsBack)
            {
                return ChineseScriptConversion.Hint(ScriptMode);
            }
            return Loc.Lf("「{0}」不能改写用词，只会转换字形。需要地道用词请换成 OpenAI / Gemini / 百度 / 自定义接口。", TranslationProviders.DisplayName(Provider));
        }
    }

    /// <summary>
    /// Credential hint for the current provider. Providers without an API key describe the local
    /// backend or the model download state instead.
    /// </summary>
    public string CredentialSummary
    {
        get
        {
            if (!TranslationProviders.RequiresApiKey(Provider))
            {
                if (LocalAIBackend.UsesBreezeWhisper)
                {
                    return Loc.L("本机离线 · 不要 Key · 需要 BreezeWhisper");
                }
                if (!LocalModels.IsDownloaded(LocalModelId.HyMT2))
                {
                    return Loc.Lf("本机离线 · 不要 Key · 首次使用需下载模型（{0}）", LocalModels.FormatBytes(LocalModels.TotalBytes(LocalModelId.HyMT2)));
                }
                return Loc.L("本机离线 · 不要 Key · 模型已下载");
            }
            // Saved credentials are loaded fresh on every read. When a key is present, only a
            // masked form is shown.
            TranslationCredentials saved = credentials.Load(Provider);
            if (!TranslationProviders.HasRequiredCredentials(Provider, saved))
            {
                return Loc.L("还没填 API Key（点「API 设置」）");
            }
            return Loc.Lf("已填 Key {0}", TranslationCredentials.Mask(saved.ApiKey));
        }
    }

    public string ApiSettingsLabel
    {
        get
        {
            if (Provider == TranslationProviderId.HyMT2)
            {
                return LocalAIBackend.UsesBreezeWhisper ? Loc.L("检测可用性…") : Loc.L("离线模型…");
            }
            return Loc.L("API 设置…");
        }
    }

    public bool IsModeDowngraded => Manager.Style.IsModeDowngraded;

    public string ModeDowngradeText => Loc.L("断句时机为「翻译后」时不能用双语，这一批只出译文。要双语请把断句时机改回「翻译前」。");

    public string SplitTimingHint => BatchChoices.Summary(Manager.Style.SplitTiming);

    public bool CanExportOriginal => Manager.Style.CanExportAdditional(SubtitleExportMode.OriginalOnly);

    public bool CanExportTranslated => Manager.Style.CanExportAdditional(SubtitleExportMode.TranslatedOnly);

    public bool CanExportBilingual => Manager.Style.CanExportAdditional(SubtitleExportMode.Bilingual);

    public bool CanExportBilingualTranslatedFirst => Manager.Style.CanExportAdditional(SubtitleExportMode.BilingualTranslatedFirst);

    /// <summary>
    /// Explains why extra export boxes may be unavailable. Splitting after translation blocks them
    /// all, and original-only has no translation to export.
    /// </summary>
    public string ExportSrtHint
    {
        get
        {
            if (Manager.Style.SplitTiming == BatchSplitTiming.AfterTranslation)
            {
                return Loc.L("断句时机为「翻译后」时不能额外导出字幕文件。");
            }
            if (Manager.Style.Translates)
            {
                return Loc.L("额外勾选的字幕文件和成品一起生成，不会多花翻译额度。");
            }
            return Loc.L("「仅原文」没有译文，只能导出原文字幕。");
        }
    }

    /// <summary>
    /// Vertical positions are stored as fractions and shown as percentages, so 0.08 shows as 8%. A
    /// null character limit shows as 不限.
    /// </summary>
    public string LayoutSummary
    {
        get
        {
            BatchStyle style = Manager.Style;
            return Loc.Lf("字号 横 {0:0} / 竖 {1:0} · 底距 横 {2:0}% / 竖 {3:0}% · ", style.Landscape.FontSize, style.Portrait.FontSize, style.Landscape.VerticalPosition * 100d, style.Portrait.VerticalPosition * 100d)
                + Loc.Lf("每条最多 横 {0} / 竖 {1} 字 · 断句{2} · ",
                    style.Landscape.MaxCharsPerCue?.ToString() ?? Loc.L("不限"),
                    style.Portrait.MaxCharsPerCue?.ToString() ?? Loc.L("不限"),
                    BatchChoices.DisplayName(style.SplitTiming))
                + (Manager.FontFor(style)?.DisplayName ?? Loc.L("内置思源黑体"))
                + " · "
                + SubtitleEmphasisStyles.DisplayName(style.Emphasis);
        }
    }

    /// <summary>
    /// Shows the slider's fraction as a whole percent, for example 0.12 as "12%".
    /// </summary>
    public string LayoutPositionText => $"{LayoutPosition * 100d:0}%";

    public string OutputSummary => Loc.Lf("画质{0} · {1} · {2} · {3}",
        BatchChoices.DisplayName(Manager.Style.Quality),
        BatchChoices.DisplayName(Manager.Style.Container),
        BatchChoices.DisplayName(Manager.Style.Naming),
        BatchChoices.DisplayName(Manager.Style.Location));

    /// <summary>
    /// Joins every input that changes the rendered preview. Selected keys are sorted so the order
    /// of clicks does not matter, and every item's stage is included in list order.
    /// </summary>
    private string PreviewSignature()
    {
        BatchStyle style = Manager.Style;
        return $"{LayoutExpanded}|{EditingPortrait}|{previewFocusKey}|{style.EffectiveMode}|{style.SplitTiming}|{style.FontKey}|{style.Emphasis}|{style.Landscape}|{style.Portrait}|{style.TargetLanguageName}|{Manager.OutputFolder}|"
            + string.Join(",", Manager.SelectedKeys.OrderBy(k => k))
            + "|"
            + string.Join(",", Manager.Items.Select(i => i.Stage));
    }

    /// <summary>
    /// Renders only while the layout panel is expanded. Re-renders only when the signature changed,
    /// and then 300 ms after the last change.
    /// </summary>
    private void SchedulePreview()
    {
        if (!LayoutExpanded || Manager.Items.Count == 0 && !restored)
        {
            return;
        }
        string signature = PreviewSignature();
        if (signature == previewSignature)
        {
            return;
        }
        previewSignature = signature;
        previewTimer.Stop();
        previewTimer.Start();
    }

    /// <summary>
    /// Only the newest render may publish or clear the busy flag. Earlier renders are cancelled
    /// when a new one starts, and their results are dropped after the await.
    /// </summary>
    private async Task RenderPreviewAsync()
    {
        previewCts?.Cancel();
        CancellationTokenSource cts = previewCts = new CancellationTokenSource();
        IsLivePreviewBusy = true;
        try
        {
            VideoOrientation orientation = EditingPortrait ? VideoOrientation.Portrait : VideoOrientation.Landscape;
            LivePreviewResult result = await Manager.RenderLivePreviewAsync(previewFocusKey, orientation, Manager.Style, cts.Token);
            // A render that finished after being superseded returns without touching the image or
            // caption.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            LivePreviewImage = Decode(result.Png);
            LivePreviewCaption = result.SourceName is string source
                ? BatchChoices.DisplayName(result.Orientation) + " · " + source
                : Loc.Lf("{0} · 示例画面", BatchChoices.DisplayName(result.Orientation));
            LivePreviewNote = result.TextNote;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LivePreviewCaption = Loc.L("预览生成失败：") + ex.Message;
            AppLog.Write("batch", "live preview failed: " + ex.Message);
        }
        finally
        {
            // The busy flag is cleared only when this render is still the newest one, so a
            // cancelled older render cannot hide the spinner of the render that replaced it.
            if (previewCts == cts)
            {
                IsLivePreviewBusy = false;
            }
        }
    }

    /// <summary>
    /// Turns PNG bytes into a bitmap that no longer needs its stream.
    /// </summary>
    public static BitmapSource Decode(byte[] png)
    {
        using MemoryStream stream = new(png);
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream when the
        // method returns is fine.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// A pause with a quota note counts as a quota pause. A pause without one counts as a manual
    /// pause, so exactly one of the two is true while paused.
    /// </summary>
    public bool IsQuotaPaused => Manager.IsPaused && Manager.QuotaNote is not null;

    public bool IsManualPaused => Manager.IsPaused && Manager.QuotaNote is null;

    public string? QuotaBadge => Manager.QuotaNote?.Badge;

    public string? QuotaDetail => Manager.QuotaNote?.Detail;

    public string PausedTitle => IsQuotaPaused ? Manager.QuotaNote!.Title : Loc.L("已暂停");

    public string? SummaryDetail
    {
        get
        {
            BatchRunSummary? summary = Manager.LastSummary;
            if (summary is null || Manager.IsRunning)
            {
                return null;
            }
            List<string> parts = [Loc.L("耗时 ") + BatchRunSummary.FormatElapsed(summary.Elapsed.TotalSeconds)];
            // The translated character count is shown even when it is zero if the style
            // translates, so "0 characters" reads as a fact and not as an omission.
            if (summary.TranslatedCharacters > 0 || Manager.Style.Translates)
            {
                parts.Add(Loc.Lf("送去翻译 {0:N0} 字符", summary.TranslatedCharacters));
            }
            if (summary.SkippedByLanguage > 0)
            {
                parts.Add(Loc.Lf("{0} 个已是目标语言、跳过翻译", summary.SkippedByLanguage));
            }
            if (summary.Recognized > 0)
            {
                parts.Add(Manager.RecognitionUsesBreezeWhisper
                    ? Loc.Lf("{0} 个用 BreezeWhisper 识别出了字幕", summary.Recognized)
                    : Loc.Lf("{0} 个在本机识别出了字幕", summary.Recognized));
            }
            // When recognition was checked and did not succeed, the skipped no-subtitle count
            // comes with the guidance text for that check.
            if (summary.SkippedNoSubtitle > 0)
            {
                CapabilityResult? check = Manager.RecognitionCheck;
                parts.Add(check is not null && check.Outcome != CapabilityOutcome.Ok
                    ? Loc.Lf("{0} 个没有字幕、已跳过：{1}", summary.SkippedNoSubtitle, BatchSubtitleManager.RecognitionGuidance(check))
                    : Loc.Lf("{0} 个没有字幕、已跳过", summary.SkippedNoSubtitle));
            }
            return string.Join(" · ", parts);
        }
    }

    public string? SummaryNote
    {
        get
        {
            BatchRunSummary? summary = Manager.LastSummary;
            if (summary is null || !summary.WasStopped)
            {
                return null;
            }
            return Loc.L("处理已停止，未完成的视频仍在列表中，点「开始处理」可以继续。");
        }
    }

    public string OutputDestination => Manager.OutputDestinationSummary;

    public string NamingExample => Manager.Resolver.NamingExample;

    public bool CanChangeOutputFolder => !Manager.IsRunning && Manager.Items.Count > 0;

    [RelayCommand]
    private void OpenApiSettings()
    {
        OpenApiSettingsWindow?.Invoke(Provider);
    }

    public void CredentialsChanged()
    {
        Refresh();
    }

    /// <summary>
    /// After the folder choice, the manager's style is loaded back into the fields, so the controls
    /// match whatever the manager now holds. Loading is suppressed and does not write back.
    /// </summary>
    [RelayCommand]
    private void ChangeOutputFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = Loc.L("选择输出位置（会在其中新建「Galvilia 批量字幕输出」文件夹）"),
        };
        if (dialog.ShowDialog(OwnerWindow?.Invoke()) != true)
        {
            return;
        }
        Manager.ChooseOutputFolder(dialog.FolderName);
        LoadStyleIntoFields(Manager.Style);
    }

    /// <summary>
    /// The layout choice is persisted through ThemeService when its settings are loaded. The two
    /// derived visibility flags are raised by hand because they depend on it.
    /// </summary>
    public bool IsStepLayout
    {
        get => isStepLayout;
        set
        {
            if (!SetProperty(ref isStepLayout, value))
            {
                return;
            }
            BatchPanelLayout layout = value ? BatchPanelLayout.Step : BatchPanelLayout.Classic;
            ThemeService.Settings?.SetBatchPanelLayout(layout);
            AppLog.Write("batch", "panel layout -> " + BatchPanelLayouts.Key(layout));
            OnPropertyChanged(nameof(ShowStepLayout));
            OnPropertyChanged(nameof(ShowClassicLayout));
        }
    }

    /// <summary>
    /// The step layout needs a ready screen, the step choice and at least one item. Otherwise the
    /// classic layout shows whenever the screen is ready.
    /// </summary>
    public bool ShowStepLayout => IsReady && IsStepLayout && Manager.Items.Count > 0;

    public bool ShowClassicLayout => IsReady && !ShowStepLayout;

    /// <summary>
    /// Step numbers depend on whether the style translates. A style that does not translate has no
    /// translate step, which shows here as 0.
    /// </summary>
    private BatchStepNumbers StepNumbers => BatchStepNumbers.For(Translates);

    public int TranslateStepNumber => StepNumbers.Translate.GetValueOrDefault();

    public int LayoutStepNumber => StepNumbers.Layout;

    public int RulesStepNumber => StepNumbers.RulesAndOutput;

    public int StartStepNumber => StepNumbers.Start;

    /// <summary>
    /// Dismissing the note also drops its LocText, so a later language change does not show it
    /// again.
    /// </summary>
    partial void OnRestoreNoteChanged(string? value)
    {
        if (value == null)
        {
            restoreNoteText = null;
        }
    }

    partial void OnFilterChanged(string value)
    {
        Refresh();
    }

    partial void OnSearchTextChanged(string value)
    {
        Refresh();
    }

    partial void OnModeChanged(SubtitleExportMode value)
    {
        WriteStyle();
    }

    /// <summary>
    /// Skipped while fields are being loaded, because LoadStyleIntoFields rebuilds the language
    /// list itself. Otherwise the options are rebuilt before the style is written.
    /// </summary>
    partial void OnProviderChanged(TranslationProviderId value)
    {
        if (suppressStyleWrite)
        {
            return;
        }
        RebuildLanguageOptions();
        WriteStyle();
    }

    /// <summary>
    /// Null or a header entry is replaced by the default language. Assigning it raises this handler
    /// again with a valid value, and that second pass writes the style.
    /// </summary>
    partial void OnTargetLanguageChanged(string? value)
    {
        if (value is null || LanguageOptions.FirstOrDefault(o => o.Value == value) is { IsHeader: true })
        {
            TargetLanguage = TranslationLanguageCatalog.Default.DisplayName;
            return;
        }
        WriteStyle();
    }

    partial void OnScriptModeChanged(ChineseScriptConversion.Mode value)
    {
        WriteStyle();
    }

    partial void OnSplitAfterTranslationChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnContainerChanged(BatchOutputContainer value)
    {
        WriteStyle();
    }

    partial void OnNamingChanged(BatchNamingStyle value)
    {
        WriteStyle();
    }

    partial void OnLocationChanged(BatchOutputLocation value)
    {
        WriteStyle();
    }

    partial void OnExportOriginalChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnExportTranslatedChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnExportBilingualChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnExportBilingualTranslatedFirstChanged(bool value)
    {
        WriteStyle();
    }

    /// <summary>
    /// Switching orientation loads that orientation's layout into the fields without writing. A
    /// switch by hand also clears the previewed row, while a switch driven by row selection keeps
    /// it.
    /// </summary>
    partial void OnEditingPortraitChanged(bool value)
    {
        LoadLayoutFields(Manager.Style);
        if (!syncingFocusOrientation)
        {
            previewFocusKey = null;
            SelectedRow = null;
        }
        SchedulePreview();
    }

    partial void OnLayoutFontSizeChanged(double value)
    {
        WriteStyle();
    }

    partial void OnLayoutPositionChanged(double value)
    {
        WriteStyle();
    }

    partial void OnLayoutLimitCharsChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnLayoutMaxCharsChanged(int value)
    {
        WriteStyle();
    }

    partial void OnFontKeyChanged(string value)
    {
        WriteStyle();
    }

    partial void OnEmphasisChanged(SubtitleEmphasisStyle value)
    {
        WriteStyle();
    }

    /// <summary>
    /// Each quality flag reacts only when it turns true. The flags turning false as a side effect
    /// of SetQuality trigger nothing.
    /// </summary>
    partial void OnQualityHighChanged(bool value)
    {
        if (value)
        {
            SetQuality(BatchVideoQuality.High);
        }
    }

    partial void OnQualityBalancedChanged(bool value)
    {
        if (value)
        {
            SetQuality(BatchVideoQuality.Balanced);
        }
    }

    partial void OnQualitySmallChanged(bool value)
    {
        if (value)
        {
            SetQuality(BatchVideoQuality.Small);
        }
    }

    partial void OnSourcePreferenceChanged(BatchSourcePreference value)
    {
        WriteStyle();
    }

    partial void OnProcessingOrderChanged(BatchProcessingOrder value)
    {
        WriteStyle();
    }

    partial void OnMinDurationEnabledChanged(bool value)
    {
        WriteStyle();
    }

    partial void OnMinDurationSecondsChanged(int value)
    {
        WriteStyle();
    }

    /// <summary>
    /// A null selection is ignored, so the previous preview focus stays. Choosing a row focuses the
    /// preview on it and switches the layout editor to that row's orientation.
    /// </summary>
    partial void OnSelectedRowChanged(BatchRowViewModel? value)
    {
        if (value is null)
        {
            return;
        }
        previewFocusKey = value.Key;
        BatchItem? item = Manager.Items.FirstOrDefault(i => i.Key == value.Key);
        // The orientation flip happens under syncingFocusOrientation so OnEditingPortraitChanged
        // keeps the focus key that was just set.
        if (item is not null && (item.EffectiveOrientation == VideoOrientation.Portrait) != EditingPortrait)
        {
            syncingFocusOrientation = true;
            EditingPortrait = item.EffectiveOrientation == VideoOrientation.Portrait;
            syncingFocusOrientation = false;
        }
        // The signature is cleared so the preview re-renders for the chosen row even if nothing
        // else changed.
        previewSignature = null;
        SchedulePreview();
    }

    /// <summary>
    /// Opening the panel forces a render, since no previews are scheduled while it is closed.
    /// </summary>
    partial void OnLayoutExpandedChanged(bool value)
    {
        if (value)
        {
            previewSignature = null;
            SchedulePreview();
        }
    }

    /// <summary>管理器有变更时调用，可能在任何线程上；只攒一个标志，切到界面线程再启动刷新计时器。</summary>
    private void Observe()
    {
        if (refreshPending)
        {
            return;
        }
        refreshPending = true;
        // The flag is reset on the UI thread before the timer starts, so a change arriving after
        // this point queues a fresh callback.
        dispatcher.BeginInvoke(new Action(() =>
        {
            refreshPending = false;
            // A running timer is not restarted, unlike ScheduleSave. A steady stream of changes
            // therefore still refreshes about every 100 ms instead of being put off until the
            // stream stops.
            if (!refreshTimer.IsEnabled)
            {
                refreshTimer.Start();
            }
        }));
    }
}
