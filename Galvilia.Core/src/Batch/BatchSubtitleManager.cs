using System.Collections.Generic;
using System.IO;
using System.Threading.Channels;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Import;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

public sealed partial class BatchSubtitleManager
{
    /// <summary>
    /// Every known item in display order; external items (files added on their own) survive rescans
    /// and are placed before scanned ones. ScanAsync and UniqueExternalKey keep item keys unique
    /// case-insensitively, and RunProgress relies on that when it builds a dictionary from them.
    /// </summary>
    private readonly List<BatchItem> items = new();
    /// <summary>
    /// Holds keys rather than items, so a selection can be carried over a rescan by key.
    /// SetSelection and ReplaceSelection add keys without checking them against items;
    /// SelectedItems filters through the item list, so unknown keys are ignored there.
    /// </summary>
    private readonly HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One gate serves the user's Pause, the quota wait inside translation and both run loops.
    /// Pausing either way stops both loops at their next item, and a single Resume releases all of
    /// them.
    /// </summary>
    private readonly RunPauseGate pauseGate = new();
    /// <summary>
    /// Guards only the active dictionary, which progress callbacks write during a run while the UI
    /// reads ActiveProgress.
    /// </summary>
    private readonly object progressLock = new();
    /// <summary>
    /// Holds at most one progress entry per phase: a later SetActive for the same phase replaces
    /// it, and a null removes it.
    /// </summary>
    private readonly Dictionary<BatchRunPhase, BatchActiveProgress> active = new();
    /// <summary>
    /// Only the newest scan's source is stored here. An older scan compares its own source with
    /// this field to learn whether a newer scan has taken over before it resets anything.
    /// </summary>
    private CancellationTokenSource? scanCts;
    /// <summary>
    /// Created at the start of each run and set back to null in RunCoreAsync's finally block; Stop
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? runCts;
    private Task? runTask;
    /// <summary>
    /// Both run counters are reset when a run starts and are copied into its summary; the prepare
    /// step adds to them through Interlocked.
    /// </summary>
    private int runTranslatedCharacters;
    private int runSkippedByLanguage;

    /// <summary>
    /// Per-file estimate results, paired with the time each was taken and matched
    /// case-insensitively. ClearPreviewCache empties it under its own lock, so each scan or clear
    /// starts with fresh counts.
    /// </summary>
    private readonly Dictionary<string, (DateTime SampledAt, EstimateEntry Entry)> estimateCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// EstimateAsync checks LanguageSkipped first and ScriptConverted second; only entries with
    /// neither add their characters to the translation total.
    /// </summary>
    private sealed record EstimateEntry(int Characters, bool LanguageSkipped, bool ScriptConverted);
    /// <summary>
    /// Maps a frame cache key to the temp PNG written for it. Every access locks on the dictionary
    /// itself, because previews are rendered from separate async callers.
    /// </summary>
    private readonly Dictionary<string, string> previewFrames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// End time of the single cue drawn on preview stills, so that cue is still showing at whatever
    /// frame time a preview picks.
    /// </summary>
    private const double StillCueEnd = 36000;
    /// <summary>
    /// Set only by PrepareRecognitionAsync, read by RunCoreAsync when it builds its plan and
    /// prepare list and by PrepareOneAsync, and reset after the summary in RunCoreAsync's finally
    /// block.
    /// </summary>
    private bool recognizeThisRun;
    /// <summary>
    /// Counts the items whose subtitles were recognized in this run; reset at run start and passed
    /// into the summary.
    /// </summary>
    private int runRecognized;

    public BatchSubtitleManager(BatchServices services)
    {
        this.services = services;
        // A new manager starts with a default style; RestoreAsync later replaces it without going
        // through SetStyle.
        Style = new BatchStyle();
    }

    /// <summary>
    /// EstimateAsync reads this through Services into a local, and its background lambda captures
    /// that local.
    /// </summary>
    private BatchServices services;
    private BatchServices Services => services;

    /// <summary>
    /// The text depends on which recognition backend is configured, and it is rebuilt on every read
    /// rather than stored.
    /// </summary>
    public static string NoSubtitleReason => LocalAIBackend.UsesBreezeWhisper
        ? Loc.L("没有找到字幕。开始处理时会先用 BreezeWhisper 识别（需已安装，否则跳过）；也可以在视频旁边放一份同名 .srt，再点「重新扫描」。")
        : Loc.L("没有找到字幕。开始处理时会先在本机识别语音生成字幕；也可以在视频旁边放一份同名 .srt，再点「重新扫描」。");
    public static string GraphicOnlyReason => Loc.L("视频里只有图片格式的字幕，无法翻译或重新排版，按没有字幕处理。");

    public event Action? Changed;
    /// <summary>
    /// Raised after LastSummary is set at the end of a run, and also when an empty plan still had
    /// skipped NoSubtitle items to report.
    /// </summary>
    public event Action<BatchRunSummary>? RunFinished;

    /// <summary>含子文件夹一起找（默认开）。关掉只看选中文件夹第一层。
    /// 输出文件夹不管这个开关都跳过。</summary>
    public bool IncludeSubfolders { get; private set; } = true;

    /// <summary>
    /// Set while translation waits on a quota or rate limit; Resume, the retry after the wait and
    /// the end of a run each clear it.
    /// </summary>
    public BatchQuotaNote? QuotaNote { get; private set; }

    /// <summary>条目的样式里挑的那个字体，找不到就回退默认字体。</summary>
    public SubtitleFontOption FontFor(BatchStyle style)
        => services.Fonts?.FirstOrDefault(f => string.Equals(f.Key, style.FontKey ?? "bundled", StringComparison.Ordinal))
           ?? services.Font;

    /// <summary>
    /// Falls back to a one-element list holding the default font, or to an empty array when there
    /// is none, so callers never get null.
    /// </summary>
    public IReadOnlyList<SubtitleFontOption> AvailableFonts => services.Fonts ?? (services.Font is { } font ? new[] { font } : Array.Empty<SubtitleFontOption>());

    /// <summary>
    /// The live list is exposed, not a copy, so a reader sees items change as scans and probes
    /// progress.
    /// </summary>
    public IReadOnlyList<BatchItem> Items => items;
    public BatchScanState ScanState { get; private set; } = BatchScanState.Idle;
    public LocText? ScanMessage { get; private set; }
    /// <summary>扫描进度：已检查 / 共找到几个视频。</summary>
    public (int Done, int Total)? ScanProgress { get; private set; }
    /// <summary>拖进来的源文件夹。</summary>
    public string? Folder { get; private set; }
    public string? CustomOutputFolder { get; private set; }
    public string? OutputFolder { get; private set; }

    public BatchStyle Style { get; private set; }
    public IReadOnlySet<string> SelectedKeys => selected;

    public bool IsRunning { get; private set; }
    public bool IsStopping { get; private set; }
    public bool IsPaused => pauseGate.IsPaused;
    public bool IsPreventingSleep { get; private set; }

    public BatchRunPlan? RunPlan { get; private set; }
    public BatchRunSummary? LastSummary { get; private set; }
    /// <summary>
    /// Starts true and is overwritten by StartAsync, by reburns and by force-reprocess runs that
    /// burn; RetryAsync reuses the last value to decide whether retried items are burned.
    /// </summary>
    public bool LastRunIncludedBurn { get; private set; } = true;

    public IReadOnlyList<BatchActiveProgress> ActiveProgress
    {
        // A sorted copy is returned under the lock, since progress callbacks change the dictionary
        // while the UI reads it.
        get { lock (progressLock) return new List<BatchActiveProgress>(active.Values.OrderBy(a => a.Phase)); }
    }

    /// <summary>
    /// Null outside a run, because RunCoreAsync clears RunPlan in its finally block; a plan key
    /// with no matching item reports a null stage.
    /// </summary>
    public BatchRunProgress? RunProgress
    {
        get
        {
            // The plan is read once, so a run ending between the null check and the call cannot
            // swap it for null.
            var plan = RunPlan;
            if (plan == null) return null;
            // Keys are matched case-insensitively, like the selection set, so a plan key finds its
            // item whatever its case.
            var stages = items.ToDictionary(i => i.Key, i => i.Stage, StringComparer.OrdinalIgnoreCase);
            return plan.Progress(key => stages.TryGetValue(key, out var stage) ? stage : null);
        }
    }

    /// <summary>文件名和输出位置的真相。每次调用都现算，输出文件夹改了立刻生效。</summary>
    public BatchOutputResolver Resolver => new(Style, OutputFolder);

    /// <summary>
    /// Changed handlers can be invoked from pool threads, because the probe tasks call Notify after
    /// ConfigureAwait(false) awaits.
    /// </summary>
    private void Notify() => Changed?.Invoke();
    private void Log(string message) => services.Log?.Invoke(message);
    /// <summary>
    /// Every stage change goes through here so the log records each transition; assigning the same
    /// stage again writes nothing.
    /// </summary>
    private void SetStage(BatchItem item, BatchStage stage)
    {
        var previous = item.Stage;
        item.Stage = stage;
        // A stage change is logged only when it really changes, and a Failed change includes its
        // reason.
        if (previous != stage) Log($"item '{item.Key}': {previous} -> {stage}{(stage == BatchStage.Failed && item.FailureMessage != null ? $" ({item.FailureMessage})" : "")}");
    }

    // ---------- 样式 ----------

    public void SetStyle(BatchStyle style)
    {
        // Records compare by value, so setting an equal style does nothing and raises no event.
        if (style == Style) return;
        // During a run, neither the source re-pick nor RefreshStages does anything; the new style
        // is stored, and the run keeps the style it captured when it started.
        var oldStyle = Style;
        Style = style;
        // 换口径要重挑源字幕（BatchRules.PickSource）。
        if (oldStyle.SourcePreference != style.SourcePreference && !IsRunning)
            foreach (var item in items) ResolveSource(item);
        RefreshStages();
        // 门槛改了，已勾选里太短的要剔掉。
        if (oldStyle.MinimumDurationSeconds != style.MinimumDurationSeconds) ApplyMinimumDurationFilter();
        Notify();
    }

    /// <summary>
    /// Ignored while running or when the value is unchanged. Otherwise the list is rebuilt by a
    /// full rescan that keeps the current selection.
    /// </summary>
    public async Task SetIncludeSubfoldersAsync(bool value)
    {
        if (IncludeSubfolders == value || IsRunning) return;
        IncludeSubfolders = value;
        Notify(); // 扫描前先亮出开关。
        await RescanAsync(); // 列表要跟着新设定重扫。
    }

    /// <summary>把已有勾选按新门槛剔掉。探测不过的保留不动（探测不出 ≠ 不短）。</summary>
    public void ApplyMinimumDurationFilter()
    {
        // A null minimum duration turns the filter off; items whose duration is unknown are never
        // removed.
        if (IsRunning || Style.MinimumDurationSeconds is null) return;
        // Only removes keys; lowering or clearing the threshold does not select again the items
        // dropped earlier.
        foreach (var item in items.Where(i => BatchRules.IsBelowMinimumDuration(i.DurationSeconds, Style.MinimumDurationSeconds)))
            selected.Remove(item.Key);
    }

    /// <summary>当前门槛下不会被处理的探测过的条目数，界面摆在开关旁边。</summary>
    public int BelowMinimumDurationCount => items.Count(i => BatchRules.IsBelowMinimumDuration(i.DurationSeconds, Style.MinimumDurationSeconds));

    /// <summary>
    /// Picks from the probed candidates rather than from disk, so a new source preference can be
    /// applied without probing again.
    /// </summary>
    private void ResolveSource(BatchItem item)
    {
        (item.SiblingSrt, item.EmbeddedTrack) = BatchRules.PickSource(item.ProbedSiblingSrt, item.ProbedEmbeddedTrack, Style.SourcePreference);
    }

    /// <summary>
    /// 扫描一个文件夹里的视频并逐个探测。给出 restoreSelection 时只勾回这些条目。
    /// </summary>
    public async Task ScanAsync(string folder, IReadOnlyCollection<string>? restoreSelection = null)
    {
        // A running batch blocks scanning entirely. A scan still in flight is cancelled, and it
        // resets nothing because it is no longer the current scan.
        if (IsRunning) return;
        scanCts?.Cancel();
        // The local copy is what this scan checks after each await; by then the field may already
        // point at a newer scan.
        var cts = scanCts = new CancellationTokenSource();

        Folder = folder;
        // Resolved before the paths are collected, so the scanner can skip an output folder that
        // lies inside the source tree.
        ResolveOutputFolder();
        ScanState = BatchScanState.Scanning;
        ScanProgress = null;
        ScanMessage = null;
        // 扫描期间外部项留着，但不选中：用户没点「添加」不该莫名参与翻译。
        var carried = items.Where(i => i.IsExternal).ToList();
        items.Clear();
        items.AddRange(carried);
        ClearPreviewCache();
        Notify();

        // Output folder, style and subfolder flag are read once here; the background collection
        // uses these values even if the user changes them meanwhile.
        var outputRoot = OutputFolder;
        var style = Style;
        var recurse = IncludeSubfolders;
        // Product suffixes are computed only for the SourceFolder location; other layouts keep
        // products out of the source tree.
        IReadOnlyList<string> productSuffixes = style.Location == BatchOutputLocation.SourceFolder
            ? BatchNaming.ProductSuffixCandidates(style.Naming, BatchNaming.LanguageTag(style.TargetLanguageName))
            : [];
        // The first predicate skips any directory inside the output folder. The second skips files
        // whose names look like this app's own products for the current naming and target
        // language.
        var paths = await Task.Run(() => MediaFolderScanner.CollectMediaPaths(folder, VideoExtensions, recurse, cts.Token,
            dir => outputRoot != null && IsSameOrUnder(dir, outputRoot),
            file => productSuffixes.Count > 0 && BatchNaming.LooksLikeProduct(file, productSuffixes, VideoExtensions)));
        // A cancelled scan that no newer scan has replaced drops the folder, the list and the
        // selection entirely rather than keeping a partial result.
        if (cts.IsCancellationRequested) { if (scanCts == cts) ResetAfterCancelledScan(); return; }
        // A null result means the folder could not be listed. Items now hold only the carried
        // external entries, and the previous selection is left untouched.
        if (paths == null)
        {
            ScanState = BatchScanState.Failed;
            ScanMessage = LocText.L("无法读取这个文件夹（不存在、没有权限，或者是一个断开的网络位置）。");
            Notify();
            return;
        }

        var built = paths.Select(p =>
        {
            // For the folder "D:\Videos" and the file "D:\Videos\S1\a.mp4", the key is "S1\a.mp4".
            var key = RelativePath(p, folder);
            // A key already used by a kept external item is replaced by the full path, so no two
            // items share a key.
            if (carried.Any(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))) key = p;
            return new BatchItem { Key = key, Path = p };
        }).ToList();
        // The total is known only after collection; until here ScanProgress stays null.
        ScanProgress = (0, built.Count);
        Notify();

        // Probes fill in the new items while they are not yet in the list, so the UI keeps showing
        // only the external items until the list is swapped.
        await ProbeAllAsync(built, cts.Token);
        if (cts.IsCancellationRequested) { if (scanCts == cts) ResetAfterCancelledScan(); return; }

        // The list is read again instead of reusing carried, because AddFilesAsync can append
        // external items while the probes are awaited, and those must survive the swap.
        var externals = items.Where(i => i.IsExternal).ToList();
        items.Clear();
        items.AddRange(externals);
        items.AddRange(built);
        // Derived stages can be set only after the output folder is resolved, since the stage
        // depends on which product files exist there.
        foreach (var item in items) ApplyDerivedState(item);
        // Runs after the stages are derived and the output folder is known, so quarantine paths
        // follow the final layout.
        CollectStrandedTemporaries();

        // The whole selection is rebuilt, external items included; with a restore list, only its
        // keys that are not Failed are selected again.
        selected.Clear();
        var restore = restoreSelection?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Failed items are never selected automatically, and the restore list can only narrow the
        // selection.
        foreach (var item in items.Where(i => i.Stage != BatchStage.Failed && (restore == null || restore.Contains(i.Key))))
            selected.Add(item.Key);
        ApplyMinimumDurationFilter(); // 上次留着的勾选也要按门槛剔

        ScanProgress = null;
        ScanState = BatchScanState.Ready;
        Log($"scan {folder}: {built.Count} videos, {carried.Count} external kept");
        Notify();
    }

    /// <summary>
    /// Passing the current selection as the restore list keeps checked items checked and leaves
    /// newly found videos unchecked.
    /// </summary>
    public Task RescanAsync()
    {
        var folder = Folder;
        return folder == null ? Task.CompletedTask : ScanAsync(folder, selected.ToList());
    }

    public void CancelScan() { scanCts?.Cancel(); }

    /// <summary>
    /// A failed read keeps the external items, but a cancelled scan also drops them and the output
    /// folder, which returns the manager to Idle.
    /// </summary>
    private void ResetAfterCancelledScan()
    {
        items.Clear();
        selected.Clear();
        Folder = null;
        OutputFolder = null;
        ScanProgress = null;
        ScanState = BatchScanState.Idle;
        Notify();
    }

    /// <summary>
    /// Files are probed with no token, so CancelScan does not stop them.
    /// </summary>
    public async Task AddFilesAsync(IEnumerable<string> paths, IReadOnlyCollection<string>? restoreSelection = null)
    {
        if (IsRunning) return;
        // 路径不区分大小写比较，同一个文件不该因为大小写不同就重复成两条。
        var existing = items.Select(i => Path.GetFullPath(i.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<BatchItem>();
        foreach (var raw in paths)
        {
            // 要看内容的后缀，确认是 MPEG-TS 才收。
            if (!File.Exists(raw)) continue;
            // Extensions are compared case-insensitively through VideoExtensions, so "CLIP.MP4" is
            // accepted.
            var ext = Path.GetExtension(raw).TrimStart('.');
            if (!VideoExtensions.Contains(ext)) continue;
            // Extensions that need content sniffing, such as .ts, are taken only when the file
            // really looks like MPEG-TS.
            if (MediaFolderScanner.ContentSniffedExtensions.Contains(ext) && !MediaFolderScanner.LooksLikeMpegTs(raw)) continue;
            var full = Path.GetFullPath(raw);
            // The same set also blocks a file that is given twice in one call.
            if (!existing.Add(full)) continue; // 已经有这一条就别再加一份
            // The new list is passed in so that keys stay unique within this batch as well as
            // against existing items.
            fresh.Add(new BatchItem { Key = UniqueExternalKey(full, fresh), Path = full, IsExternal = true });
        }
        // When every path was skipped, nothing is probed, selected or notified.
        if (fresh.Count == 0) return;

        // A folder scan already running keeps its own progress; only an idle manager shows this
        // add as a scan.
        var showsScan = ScanState != BatchScanState.Scanning;
        if (showsScan)
        {
            ScanState = BatchScanState.Scanning;
            ScanProgress = (0, fresh.Count);
            Notify();
        }
        // The new items are probed before they are added, so a half-probed item never appears in
        // the list.
        await ProbeAllAsync(fresh, default);
        items.AddRange(fresh);
        ResolveOutputFolder();
        // Stages are derived for every item, not only the new ones, because the output folder can
        // change when the first external item is added to an empty list.
        foreach (var item in items) ApplyDerivedState(item);
        CollectStrandedTemporaries();

        var restore = restoreSelection?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the new items are selected here; the existing selection stays as it was.
        foreach (var item in fresh.Where(i => i.Stage != BatchStage.Failed && (restore == null || restore.Contains(i.Key))))
            selected.Add(item.Key);
        ApplyMinimumDurationFilter();
        if (showsScan)
        {
            ScanProgress = null;
            ScanState = BatchScanState.Ready;
        }
        Log($"added {fresh.Count} external videos");
        Notify();
    }

    /// <summary>拖放进来的路径：第一个文件夹整批扫描，单独的文件追加进列表。</summary>
    public async Task AcceptDroppedAsync(IEnumerable<string> paths)
    {
        // Only the first folder is scanned, and further folders in the drop are ignored; all files
        // are added after that scan finishes.
        var (folders, files) = MediaFolderScanner.Split(paths);
        if (folders.Count > 0) await ScanAsync(folders[0]);
        if (files.Count > 0) await AddFilesAsync(files);
    }

    /// <summary>
    /// Style, output choice and subfolder flag are set directly, without SetStyle, before any scan,
    /// so the scan uses the restored settings.
    /// </summary>
    public async Task RestoreAsync(BatchSession session)
    {
        Style = session.Style;
        CustomOutputFolder = session.CustomOutputFolder;
        IncludeSubfolders = session.IncludeSubfolders;
        if (session.Folder is { } folder && Directory.Exists(folder))
            await ScanAsync(folder, session.SelectedKeys);
        var externals = session.ExternalFiles.Where(File.Exists).ToList();
        // The saved selection is applied to the external items too, because their keys are built
        // the same way as when the session was saved.
        if (externals.Count > 0) await AddFilesAsync(externals, session.SelectedKeys);
        ResolveOutputFolder();
        RefreshStages();
        Notify();
    }

    /// <summary>
    /// Records the folder, the external paths, the selected keys and the settings that RestoreAsync
    /// needs; scanned items are rebuilt by the next scan.
    /// </summary>
    public BatchSession Snapshot(bool includeBurn) => new(
        Folder,
        items.Where(i => i.IsExternal).Select(i => i.Path).ToList(),
        selected.ToList(),
        CustomOutputFolder,
        Style,
        includeBurn)
    { IncludeSubfolders = IncludeSubfolders };

    /// <summary>
    /// Style and IncludeSubfolders survive a clear; the list, the selection, the folders, the scan
    /// state and the last summary are dropped.
    /// </summary>
    public void Clear()
    {
        if (IsRunning) return;
        scanCts?.Cancel();
        items.Clear();
        selected.Clear();
        Folder = null;
        OutputFolder = null;
        CustomOutputFolder = null;
        ScanState = BatchScanState.Idle;
        ScanProgress = null;
        ScanMessage = null;
        LastSummary = null;
        ClearPreviewCache();
        Notify();
    }

    public void RemoveItem(string key)
    {
        if (IsRunning) return;
        // Keys match case-insensitively here, as in the selection set, so removing "A.mp4" also
        // removes an item keyed "a.mp4".
        items.RemoveAll(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
        selected.Remove(key);
        // The state goes back to Idle only when nothing is left and no folder is loaded; otherwise
        // the scan state is unchanged.
        if (items.Count == 0 && Folder == null) ScanState = BatchScanState.Idle;
        Notify();
    }

    // ---------- 探测 ----------

    private async Task ProbeAllAsync(IReadOnlyList<BatchItem> batch, CancellationToken ct)
    {
        // At most six probes run at once, no matter how many files the folder holds.
        using var gate = new SemaphoreSlim(6);
        // Shared by all probe tasks and changed only through Interlocked, so each finished probe
        // adds exactly one to the count shown.
        var probed = 0;
        var tasks = batch.Select(async item =>
        {
            // The wait is outside the try, so a cancelled wait neither releases a slot it never
            // took nor counts as a probed file.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { await ProbeOneAsync(item, ct).ConfigureAwait(false); }
            finally { gate.Release(); var done = Interlocked.Increment(ref probed); if (ScanProgress is { } p) ScanProgress = (done, p.Total); Notify(); }
        }).ToList();
        // A cancelled scan ends here without an error; the caller checks the token and resets.
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Fills an item from a probe. A file without video fails but keeps its Media, so
    /// ApplyDerivedState later leaves that failure in place.
    /// </summary>
    private async Task ProbeOneAsync(BatchItem item, CancellationToken ct)
    {
        try
        {
            var info = await MediaProbe.ProbeAsync(services.Paths, item.Path, ct).ConfigureAwait(false);
            item.Media = info;
            // Duration and size are copied before the video check, so even an audio-only file
            // shows them.
            item.DurationSeconds = info.DurationSeconds;
            item.Width = info.Width;
            item.Height = info.Height;
            if (!info.HasVideo)
            {
                Fail(item, LocText.L("这个文件没有视频画面，烧不了字幕。"));
                return;
            }

            // The readable sibling and the chosen embedded track are kept as probed candidates;
            // ResolveSource then picks between them by the source preference.
            item.ProbedSiblingSrt = SiblingSrt(item.Path);
            item.ProbedEmbeddedTrack = EmbeddedSubtitles.PickTrack(info);
            ResolveSource(item);
            // An item is marked graphic-only only when no text track was picked, so a file with
            // both kinds keeps its text track.
            item.HasOnlyGraphicSubtitles = item.ProbedEmbeddedTrack == null && EmbeddedSubtitles.HasOnlyGraphic(info);
            // 视频旁边有同名 .srt 但读不了（被占用/权限/坏链）时标出来，落到「没有字幕」而不是找不到原因。
            item.HasUnreadableSibling = item.ProbedSiblingSrt == null && HasUnreadableSiblingSrt(item.Path);
        }
        catch (OperationCanceledException) { throw; }
        catch (MediaProbeException error)
        {
            // The probe's own reason and detail are shown instead of a generic message.
            Fail(item, error.Reason + "\n\n" + error.Detail);
        }
        catch (Exception error)
        {
            // Any other error fails only this item; the remaining probes continue.
            Fail(item, LocText.L("读取媒体信息失败：") + error.Message);
        }
    }

    /// <summary>
    /// The message is set before the stage, so the stage log can include it.
    /// </summary>
    private void Fail(BatchItem item, LocText message)
    {
        item.FailureMessage = message;
        SetStage(item, BatchStage.Failed);
    }

    /// <summary>视频旁边同名且能读的 .srt；没有就是 null。</summary>
    public static string? SiblingSrt(string videoPath)
    {
        // ChangeExtension swaps only the last extension: "a.part1.mkv" looks for "a.part1.srt".
        var candidate = System.IO.Path.ChangeExtension(videoPath, ".srt");
        return File.Exists(candidate) && IsReadable(candidate) ? candidate : null;
    }

    /// <summary>同名 .srt 在但读不了（被占用/权限/坏链）。给出比「没有字幕」更准的原因。</summary>
    public static bool HasUnreadableSiblingSrt(string videoPath)
    {
        var candidate = System.IO.Path.ChangeExtension(videoPath, ".srt");
        return File.Exists(candidate) && !IsReadable(candidate);
    }

    // 只判「能不能打开读」。
    private static bool IsReadable(string path)
    {
        // FileShare.ReadWrite lets the test open a file that another program still has open for
        // writing; only opening is tested, not parsing.
        try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Builds a key for a file added on its own: its file name, or a numbered form if that is
    /// taken. For "clip.mp4" with "clip.mp4" already used, the key becomes "clip-2.mp4", then
    /// "clip-3.mp4".
    /// </summary>
    private string UniqueExternalKey(string path, IReadOnlyList<BatchItem> pending)
    {
        bool Taken(string k) => items.Any(i => string.Equals(i.Key, k, StringComparison.OrdinalIgnoreCase))
                                || pending.Any(i => string.Equals(i.Key, k, StringComparison.OrdinalIgnoreCase));
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var key = stem + ext;
        var n = 2;
        while (Taken(key)) key = $"{stem}-{n++}{ext}";
        return key;
    }

    /// <summary>显示用的相对路径，保留子文件夹结构。</summary>
    private static string RelativePath(string path, string folder)
    {
        // A file outside the folder gives a result such as "..\x\a.mp4", which falls back to
        // "a.mp4" below.
        var relative = Path.GetRelativePath(folder, path);
        // GetRelativePath 跨盘符时返回原路径，此时退回文件名。
        return relative.StartsWith("..", StringComparison.Ordinal) ? Path.GetFileName(path) : relative;
    }

    /// <summary>
    /// Compares with backslash separators, so it assumes Windows paths; a path equal to the root
    /// counts as under it.
    /// </summary>
    private static bool IsSameOrUnder(string path, string root)
    {
        // Both sides end with a backslash, so "D:\\Out2" is not counted as being under "D:\\Out".
        var full = Path.GetFullPath(path).TrimEnd('\\') + '\\';
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + '\\';
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- 输出文件夹 ----------

    private void ResolveOutputFolder()
    {
        // A custom folder wins, then the fixed-name subfolder of the scanned folder, then one next
        // to the first item.
        if (CustomOutputFolder != null) { OutputFolder = CustomOutputFolder; return; }
        if (Folder != null)
        {
            OutputFolder = Path.Combine(Folder, "Galvilia 批量字幕输出");
            return;
        }
        // With no folder, the first item in the list decides the location; with no items at all,
        // the output folder becomes null.
        var first = items.FirstOrDefault();
        // With no folder and no custom choice, output goes next to the first external item.
        OutputFolder = first == null ? null : Path.Combine(Path.GetDirectoryName(first.Path)!, "Galvilia 批量字幕输出");
    }

    /// <summary>
    /// The chosen parent gets the fixed-name subfolder appended, so output never lands directly in
    /// the chosen folder.
    /// </summary>
    public void ChooseOutputFolder(string parent)
    {
        if (IsRunning) return;
        CustomOutputFolder = Path.Combine(parent, "Galvilia 批量字幕输出");
        // A chosen output folder cannot be used with the SourceFolder location, so the location
        // moves to Subfolder.
        if (Style.Location == BatchOutputLocation.SourceFolder)
            Style = Style with { Location = BatchOutputLocation.Subfolder };
        // Re-resolving and refreshing at once makes the stages reflect the products found in the
        // new folder.
        ResolveOutputFolder();
        RefreshStages();
        Notify();
    }

    /// <summary>
    /// Shows the per-source wording whenever the layout is SourceFolder, even when an output folder
    /// is also set.
    /// </summary>
    public string OutputDestinationSummary
    {
        get
        {
            if (Style.Location == BatchOutputLocation.SourceFolder)
                return Loc.L("成品字幕与压制好的视频 → 各自源视频所在目录");
            var folder = OutputFolder;
            return folder == null
                ? Loc.L("成品字幕与压制好的视频 → 尚未确定（还没有加入视频）")
                : Loc.L("成品字幕与压制好的视频 → ") + folder;
        }
    }

    /// <summary>建好目录并试写一个探测文件。能写返回 null，否则返回原因。</summary>
    public static string? EnsureDirectoryWritable(string folder)
    {
        // The directory is created first, so only problems that remain after that attempt are
        // reported; any exception's message becomes the returned reason.
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".galvilia-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            // A probe file that cannot be deleted does not count against writability.
            try { File.Delete(probe); } catch (Exception) { }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>这条目属于哪个阶段。先看成品字幕，再看成品视频；一个都没有就按有没有字幕定。</summary>
    public BatchStage DeriveStage(BatchItem item)
    {
        var resolver = Resolver;
        var mode = Style.EffectiveMode;
        // Only the SRT for the current effective mode counts; an SRT written under another mode
        // leaves the item at SubtitleReady.
        var hasSrt = File.Exists(resolver.PreparedSrtPath(item, mode));
        // Done needs both the burned video and the prepared SRT; a burned video without its SRT is
        // not counted as Done.
        if (resolver.ExistingBurned(item, mode) is not null && hasSrt) return BatchStage.Done;
        if (hasSrt) return BatchStage.Prepared;
        // With no product on disk, an item that has any subtitle source is ready; one without
        // waits for recognition or a sidecar file.
        return item.HasSubtitleSource ? BatchStage.SubtitleReady : BatchStage.NoSubtitle;
    }

    /// <summary>
    /// Applies DeriveStage and the container note to one item; called after scans, adds, refreshes
    /// and retries, and at the end of a run.
    /// </summary>
    private void ApplyDerivedState(BatchItem item)
    {
        // An item whose probe failed has no Media, so its Failed reason is not replaced by a stage
        // read from disk.
        if (item.Media == null) return; // 探测没过：Failed 原因还在，别被磁盘状态盖掉
        // Audio-only items keep their Failed stage and message here; only their container note is
        // recomputed.
        if (item.Media.HasVideo)
        {
            SetStage(item, DeriveStage(item));
            // The failure message is cleared only for items that have video; audio-only items keep
            // their message.
            item.FailureMessage = null;
        }
        item.ContainerNote = ContainerNoteFor(item);
    }

    /// <summary>
    /// Ignored during a run. The output folder is resolved again first, because the derived stage
    /// depends on it.
    /// </summary>
    public void RefreshStages()
    {
        if (IsRunning) return;
        ResolveOutputFolder();
        // Failed items and items in progress are left alone, so a refresh does not hide an error
        // or disturb a running item.
        foreach (var item in items.Where(i => !i.IsRunning && i.Stage != BatchStage.Failed))
            ApplyDerivedState(item);
    }

    /// <summary>容器选项在这一个文件上回落了、或者已有成品是另一个容器的时候的说明。</summary>
    private BatchNote? ContainerNoteFor(BatchItem item)
    {
        // Compared in lower case, so "MKV" and "mkv" sources fall back the same way.
        var sourceExtension = Path.GetExtension(item.Path).TrimStart('.').ToLowerInvariant();
        if (Style.Container == BatchOutputContainer.FollowSource && !BatchNaming.FollowableContainers.Contains(sourceExtension))
            return new BatchNote(LocText.L("已回落 MP4"), LocText.Lf("{0} 格式不能保持原格式，成品输出为 MP4。", sourceExtension.ToUpperInvariant()), BatchNoteTone.Warning);

        // The product-mismatch note is only for finished items; other stages get a note only when
        // the container fell back.
        if (item.Stage != BatchStage.Done) return null;
        var resolver = Resolver;
        var mode = Style.EffectiveMode;
        var burned = resolver.ExistingBurned(item, mode);
        if (burned == null) return null;
        // The expected name comes from the current settings, while burned is whatever existing
        // product the resolver found for them.
        var expected = resolver.BurnedPath(item, mode);
        // 文件名一样就没什么可说的。
        if (string.Equals(Path.GetFileName(burned), Path.GetFileName(expected), StringComparison.OrdinalIgnoreCase)) return null;
        // The same stem with a different extension means a container change: for "a.zh.mkv" found
        // and "a.zh.mp4" expected, the note names MKV and MP4.
        var sameBase = string.Equals(Path.GetFileNameWithoutExtension(burned), Path.GetFileNameWithoutExtension(expected), StringComparison.OrdinalIgnoreCase);
        var found = sameBase ? LocText.Lf("已有成品是 {0}，当前容器设置算出来的是 {1}。", Path.GetExtension(burned).TrimStart('.').ToUpperInvariant(), Path.GetExtension(expected).TrimStart('.').ToUpperInvariant())
                             : LocText.Lf("已有成品是「{0}」，当前设置算出来的是「{1}」。", Path.GetFileName(burned), Path.GetFileName(expected));
        return new BatchNote(sameBase ? LocText.L("容器不一致") : LocText.L("命名不一致"),
            found + LocText.L("仍算已完成，不会自动重新处理。要按新设置输出，勾选后用「更多操作 → 重新压制」（不花翻译额度）。"),
            BatchNoteTone.Warning);
    }

    /// <summary>把压制中断留下的 .partial 挪进隔离文件夹，并在里面写一份说明。</summary>
    private void CollectStrandedTemporaries()
    {
        // Skipped during a run, since the burn loop may still be writing partial files.
        if (IsRunning) return;
        // 记成 (文件名, 隔离文件夹)，说明按文件夹分别写。
        var moved = new List<(string Name, string Folder)>();
        var resolver = Resolver;
        // Every export mode is checked, not only the current one, so partial files left by runs
        // under other modes are also collected.
        foreach (var item in items)
        {
            foreach (var mode in SubtitleExportModes.All)
                foreach (var expected in resolver.BurnedCandidates(item, mode))
                {
                    // The partial-file path paired with each candidate product; only paths that
                    // exist are moved.
                    var partial = OutputNaming.PartialPathFor(expected);
                    if (!File.Exists(partial)) continue;
                    // With a Subfolder layout, stray partial files all go under the output folder;
                    // otherwise each goes next to its expected product.
                    var quarantine = Path.Combine(OutputFolder is { } outputFolder && Style.Location == BatchOutputLocation.Subfolder
                        ? outputFolder : Path.GetDirectoryName(expected)!, "扫描到的临时文件");
                    try
                    {
                        Directory.CreateDirectory(quarantine);
                        // File.Exists is the collision test, so a second stray copy gets a new
                        // name instead of overwriting the first.
                        var destination = OutputNaming.UniquePath(quarantine,
                            Path.GetFileNameWithoutExtension(expected) + ".partial",
                            Path.GetExtension(expected).TrimStart('.'),
                            File.Exists);
                        File.Move(partial, destination);
                        moved.Add((Path.GetFileName(destination), quarantine));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
        }
        // One note file is written per quarantine folder, listing every file moved there in this
        // pass.
        foreach (var group in moved.GroupBy(m => m.Folder))
        {
            try
            {
                var note = Path.Combine(group.Key, "说明.txt");
                // The header is written only when the note file is created, so later entries are
                // just added as lines.
                var header = File.Exists(note) ? "" : Loc.L("这个文件夹里是「批量字幕」压制中断后留下的不完整视频，通常无法播放。\r\n\r\n不需要的话可以删除整个文件夹，对应的视频重新处理即可。\r\n\r\n");
                // Each moved file gets its own line with the local time; AppendAllText creates the
                // note file when it is missing.
                File.AppendAllText(note, header + string.Concat(group.Select(m => $"{DateTime.Now:yyyy-MM-dd HH:mm}  {m.Name}\r\n")), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        if (moved.Count > 0) Log($"moved {moved.Count} stranded partial files to quarantine");
    }

    // ---------- 选择 ----------

    public bool IsSelected(string key) => selected.Contains(key);
    /// <summary>
    /// Keys are not checked against items; SelectedItems later ignores keys with no matching item.
    /// </summary>
    public void SetSelected(string key, bool value)
    {
        if (IsRunning) return;
        if (value) selected.Add(key); else selected.Remove(key);
        Notify();
    }

    public void SetSelection(IEnumerable<string> keys, bool value)
    {
        if (IsRunning) return;
        foreach (var key in keys) { if (value) selected.Add(key); else selected.Remove(key); }
        Notify();
    }

    /// <summary>
    /// Clears first, so passing an empty sequence unchecks everything.
    /// </summary>
    public void ReplaceSelection(IEnumerable<string> keys)
    {
        if (IsRunning) return;
        selected.Clear();
        foreach (var key in keys) selected.Add(key);
        Notify();
    }

    /// <summary>
    /// Built in item order, so the scopes that callers derive from it follow list order until
    /// processing order is applied.
    /// </summary>
    public IReadOnlyList<BatchItem> SelectedItems => items.Where(i => selected.Contains(i.Key)).ToList();

    /// <summary>这一轮开始按钮会接住多少条。</summary>
    public int ActionableCount(bool includeBurn) =>
        SelectedItems.Count(i => i.Stage == BatchStage.SubtitleReady
            || (includeBurn && i.Stage == BatchStage.Prepared)
            || (services.Recognizer != null && i.Stage == BatchStage.NoSubtitle));
    /// <summary>
    /// Counts NoSubtitle items whether or not a recognizer exists.
    /// </summary>
    public int SelectedNoSubtitleCount => SelectedItems.Count(i => i.Stage == BatchStage.NoSubtitle);
    public int SelectedDoneCount => SelectedItems.Count(i => i.Stage == BatchStage.Done);
    /// <summary>已经准备好或做好了、可以按当前样式重做的数量。</summary>
    public int SelectedReprocessableCount => SelectedItems.Count(i => i.Stage is BatchStage.Prepared or BatchStage.Done);
    public int FailedCount => items.Count(i => i.Stage == BatchStage.Failed);
    public int DoneCount => items.Count(i => i.Stage == BatchStage.Done);
    public int NoSubtitleCount => items.Count(i => i.Stage == BatchStage.NoSubtitle);

    /// <summary>开始按钮为什么点不了。null 表示可以点。</summary>
    public string? StartBlockReason(bool includeBurn)
    {
        // Returns null during a run, so no block reason is shown while running.
        if (IsRunning) return null;
        if (!services.HasProAccess()) return Licensing.LicenseText.BatchBlocked;
        if (ScanState == BatchScanState.Scanning) return Loc.L("正在读取媒体信息，稍等…");
        // The checks run in a fixed order and the first match wins: access, scanning, empty
        // selection, nothing actionable, encoders, then credentials.
        if (selected.Count == 0) return Loc.L("先在列表里勾选要处理的视频");
        // Example: two selected Done items with burning on give zero actionable items and no
        // NoSubtitle items but two reprocessable ones, so the message points to force
        // reprocessing.
        if (ActionableCount(includeBurn) == 0)
        {
            // The no-subtitle message is shown only when nothing selected is Done; otherwise the
            // done message below explains the block.
            if (SelectedNoSubtitleCount > 0 && SelectedItems.All(i => i.Stage is BatchStage.NoSubtitle or BatchStage.Failed or BatchStage.Done)
                && SelectedDoneCount == 0)
                return Loc.L("勾选的视频都没有字幕。给视频准备同名 .srt 后点「重新扫描」");
            if (SelectedReprocessableCount > 0)
                return Loc.L("勾选的视频都已完成。如果改了目标语言或翻译服务，请用「更多操作 → 强制重新处理」");
            return Loc.L("勾选的视频都已完成或处于失败状态，没有可处理的条目");
        }
        // Encoders are needed only if something selected would actually be burned in this run.
        if (includeBurn && SelectedItems.Any(i => i.Stage is BatchStage.SubtitleReady or BatchStage.Prepared)
            && services.Encoders() == null)
            return Loc.L("正在检测视频编码器，完成后才能压制");

        if (Style.Translates)
        {
            // Credentials matter only for items that still need translating; Prepared items reuse
            // the SRT they already have.
            if (SelectedItems.Any(i => i.Stage == BatchStage.SubtitleReady)
                && !TranslationProviders.HasRequiredCredentials(Style.Provider, services.Credentials.Load(Style.Provider)))
            {
                var target = TranslationLanguageCatalog.Match(Style.TargetLanguageName);
                // Missing credentials are not a block for a Chinese target, since pure script
                // conversion can work without the service.
                if (target == null || !target.IsChinese) return SubtitleTranslationRunner.MissingCredentialsMessage(Style.Provider);
            }
        }
        return null;
    }

    // ---------- 运行 ----------

    public async Task StartAsync(bool includeBurn)
    {
        // IsCheckingRecognition blocks a second start while the first one is still waiting for the
        // recognizer check.
        if (IsRunning || IsCheckingRecognition || !services.HasProAccess()) return;
        // Recorded before the run, so later retries reuse the same burn choice.
        LastRunIncludedBurn = includeBurn;

        // 开始前先确认识别器可用，免得每个没字幕的条目各自报同一条错。
        var recognize = await PrepareRecognitionAsync(SelectedNoSubtitleCount);

        // NoSubtitle items join only when the recognizer check succeeded; Done and Failed items
        // never enter this scope.
        var scope = SelectedItems
            .Where(i => i.Stage == BatchStage.SubtitleReady
                        || (includeBurn && i.Stage == BatchStage.Prepared)
                        || (recognize && i.Stage == BatchStage.NoSubtitle))
            .Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When recognition is off, the selected NoSubtitle items are reported in the summary as
        // skipped.
        await RunAsync(scope, includeBurn, burnMembers: null, skippedNoSubtitle: recognize ? 0 : SelectedNoSubtitleCount, label: Loc.L("开始处理"));
    }

    /// <summary>字幕不动，按当前样式和质量重做已经做好的视频。字幕没变所以不花翻译额度。</summary>
    public Task ReburnSelectedAsync()
    {
        // Only Done items are burned again; the SRT already on disk is reused, so no translation
        // happens.
        if (IsRunning || !services.HasProAccess()) return Task.CompletedTask;
        var scope = SelectedItems.Where(i => i.Stage == BatchStage.Done).Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (scope.Count == 0) return Task.CompletedTask;
        LastRunIncludedBurn = true;
        // 压制只收 Prepared。
        foreach (var item in items.Where(i => scope.Contains(i.Key))) SetStage(item, BatchStage.Prepared);
        // With every scoped item Prepared, the prepare list is empty and each item goes straight
        // into the burn channel.
        return RunAsync(scope, includeBurn: true, burnMembers: null, skippedNoSubtitle: 0, label: Loc.L("重新压制"));
    }

    /// <summary>已准备或已完成的条目退回起点重新处理；其中已完成的那些也重新压制。</summary>
    public Task ForceReprocessSelectedAsync()
    {
        if (IsRunning || !services.HasProAccess()) return Task.CompletedTask;
        // Only items that were Done are burned again; Prepared ones are prepared again and stop
        // there.
        var burnScope = SelectedItems.Where(i => i.Stage == BatchStage.Done).Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scope = SelectedItems.Where(i => i.Stage is BatchStage.Prepared or BatchStage.Done).Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (scope.Count == 0) return Task.CompletedTask;
        // A force run with no Done items leaves LastRunIncludedBurn as it was.
        if (burnScope.Count > 0) LastRunIncludedBurn = true;
        // Stages are moved back before RunAsync, because the run picks its work and its plan from
        // the current stage.
        RetreatForReprocess(scope);
        return RunAsync(scope, includeBurn: burnScope.Count > 0, burnMembers: burnScope,
            skippedNoSubtitle: 0, label: Loc.L("强制重新处理"));
    }

    /// <summary>
    /// Items move back to the start of the pipeline, or to NoSubtitle when they have no source;
    /// their products on disk stay in place.
    /// </summary>
    public void RetreatForReprocess(IReadOnlySet<string> scope)
    {
        foreach (var item in items.Where(i => scope.Contains(i.Key)))
            SetStage(item, item.HasSubtitleSource ? BatchStage.SubtitleReady : BatchStage.NoSubtitle);
        Notify();
    }

    /// <summary>
    /// Collects every Failed key at the moment of the call.
    /// </summary>
    public Task RetryFailedAsync() => RetryAsync(items.Where(i => i.Stage == BatchStage.Failed).Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// 只重试这一条。
    /// </summary>
    public Task RetryItemAsync(string key)
        => RetryAsync(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key });

    private async Task RetryAsync(IReadOnlySet<string> keys)
    {
        // The guard is repeated here because the public retry entry points do not check IsRunning
        // themselves.
        if (IsRunning || keys.Count == 0) return;
        if (!services.HasProAccess())
        {
            Log("retry blocked: no Pro access");
            return;
        }
        // Only keys that are still Failed are probed again; other keys in the set can still enter
        // the scope below.
        foreach (var item in items.Where(i => keys.Contains(i.Key) && i.Stage == BatchStage.Failed))
        {
            // The old failure and media info are cleared and the item is probed again, so a file
            // that has been fixed since is read fresh.
            SetStage(item, BatchStage.NoSubtitle);
            item.FailureMessage = null;
            // If the new probe fails before reading anything, Media stays null, so
            // ApplyDerivedState keeps the new Failed reason.
            item.Media = null;
            await ProbeOneAsync(item, default);
            ApplyDerivedState(item);
        }
        // Recognition is checked again for the retry, and the result also sets recognizeThisRun
        // for the run below.
        var recognize = await PrepareRecognitionAsync(items.Count(i => keys.Contains(i.Key) && i.Stage == BatchStage.NoSubtitle));
        // The retry reuses the burn choice of the last run rather than asking again.
        var scope = items.Where(i => keys.Contains(i.Key)
                                     && (i.Stage == BatchStage.SubtitleReady
                                         || (LastRunIncludedBurn && i.Stage == BatchStage.Prepared)
                                         || (recognize && i.Stage == BatchStage.NoSubtitle)))
                         .Select(i => i.Key)
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Notify();
        await RunAsync(scope, LastRunIncludedBurn, null, 0, Loc.L("重试"));
    }

    public void Pause()
    {
        // Does nothing when idle; the run loops check the gate between items.
        if (IsRunning) { pauseGate.Pause(); Notify(); }
    }

    public void Resume()
    {
        // Allowed at any time; it also dismisses a quota note, so resuming after a quota wait
        // retries that request at once.
        QuotaNote = null;
        pauseGate.Resume();
        Notify();
    }

    public void Stop()
    {
        // IsStopping stays true until RunCoreAsync's finally block clears it.
        if (!IsRunning) return;
        IsStopping = true;
        runCts?.Cancel();
        Notify();
    }

    /// <summary>Stop 之外等到运行真的收尾。</summary>
    public async Task StopAndWaitAsync()
    {
        Stop();
        var task = runTask;
        // Any exception from the run is swallowed here; the caller only needs the run to have
        // ended.
        if (task != null) { try { await task; } catch (Exception) { } }
    }

    /// <summary>关掉运行摘要。</summary>
    public void DismissSummary() { LastSummary = null; Notify(); }

    /// <summary>
    /// 在后台跑一轮。串行：同一时刻这个实例只处理一轮。
    /// </summary>
    /// <remarks>
    /// 准备字幕和压制两个循环同时跑，靠一条通道串起来：翻译视频 A 时可以压制视频 B。
    /// </remarks>
    private Task RunAsync(IReadOnlySet<string> scope, bool includeBurn, IReadOnlySet<string>? burnMembers, int skippedNoSubtitle, string label)
    {
        // A second run is refused while one is active, so a manager has at most one run at a time.
        if (IsRunning) return Task.CompletedTask;
        if (!services.HasProAccess()) { Log($"run [{label}] blocked: no Pro access"); return Task.CompletedTask; }
        // runTask is kept so that StopAndWaitAsync can wait for the real end of the run, not just
        // the request to stop.
        var task = RunCoreAsync(scope, includeBurn, burnMembers, skippedNoSubtitle, label);
        // runTask keeps the latest run's task and is not cleared afterwards, so awaiting it after
        // a run completes at once.
        runTask = task;
        return task;
    }

    private async Task RunCoreAsync(IReadOnlySet<string> scope, bool includeBurn, IReadOnlySet<string>? burnMembers, int skippedNoSubtitle, string label)
    {
        // Style and resolver are captured once; a style change during the run does not reach the
        // loops.
        var style = Style;
        var resolver = Resolver;
        // The callers build scope sets with case-insensitive comparers; InProcessingOrder sets the
        // order for both loops.
        var planned = BatchRules.InProcessingOrder(items.Where(i => scope.Contains(i.Key)).ToList(), style.ProcessingOrder);
        // Example: with burning on and burnMembers {A}, item A is burned and item B is only
        // prepared; with burnMembers null, every item is burned.
        Func<BatchItem, bool> burns = i => includeBurn && (burnMembers == null || burnMembers.Contains(i.Key));

        // Without burning, the plan has only the prepare phase, and the channel is drained instead
        // of burned.
        var phases = includeBurn ? new[] { BatchRunPhase.Prepare, BatchRunPhase.Burn } : new[] { BatchRunPhase.Prepare };
        // NoSubtitle items are planned as SubtitleReady when recognition is on, so the plan counts
        // them as prepare work.
        var plan = new BatchRunPlan(
            planned.ToDictionary(i => i.Key, i => recognizeThisRun && i.Stage == BatchStage.NoSubtitle ? BatchStage.SubtitleReady : i.Stage, StringComparer.OrdinalIgnoreCase),
            phases,
            style.Translates,
            burnMembers);
        // This branch runs only when the plan reports no phases; it still publishes a summary when
        // NoSubtitle items were skipped.
        if (plan.Phases.Count == 0)
        {
            // A summary is published only when NoSubtitle items were skipped; otherwise this path
            // ends without a summary or RunFinished.
            if (skippedNoSubtitle > 0) LastSummary = new BatchRunSummary(0, 0, 0, skippedNoSubtitle, false, TimeSpan.Zero, 0, null, 0);
            Notify();
            if (LastSummary != null) RunFinished?.Invoke(LastSummary);
            return;
        }

        // Run state is set before either loop starts, so the IsRunning guards on the mutators
        // apply for the whole run.
        runCts = new CancellationTokenSource();
        var ct = runCts.Token;
        IsRunning = true;
        IsStopping = false;
        RunPlan = plan;
        LastSummary = null;
        runTranslatedCharacters = 0;
        runSkippedByLanguage = 0;
        runRecognized = 0;
        var startedAt = DateTime.UtcNow;
        // BeginPreventSleep reports whether sleep was really blocked; EndPreventSleep is called in
        // finally either way.
        IsPreventingSleep = services.BeginPreventSleep();
        Log($"run [{label}] start: {planned.Count} items, burn={includeBurn}, mode={style.EffectiveMode}, target={style.TargetLanguageName}, provider={style.Provider}, sleepBlocked={IsPreventingSleep}");
        Notify();

        try
        {
            // 已经准备好、这一轮要压制的条目先排进通道。
            var readyForBurn = Channel.CreateUnbounded<BatchItem>();
            // Items already Prepared go into the channel before the prepare loop starts, so
            // burning can begin while the first translation is still running.
            foreach (var item in planned.Where(i => i.Stage == BatchStage.Prepared && burns(i))) readyForBurn.Writer.TryWrite(item);
            // NoSubtitle items join the prepare list only when this run checked recognition and
            // found it usable.
            var prepare = PrepareLoopAsync(planned.Where(i => i.Stage == BatchStage.SubtitleReady || (recognizeThisRun && i.Stage == BatchStage.NoSubtitle)).ToList(), style, resolver, readyForBurn.Writer, burns, ct);
            // 只翻译时没有压制循环，把通道读空即可。
            var burn = includeBurn ? BurnLoopAsync(readyForBurn.Reader, style, resolver, ct) : DrainAsync(readyForBurn.Reader);
            // Both loops run at the same time; the run ends only after prepare has completed the
            // channel and burn has drained it.
            await Task.WhenAll(prepare, burn);
        }
        finally
        {
            // 中途停下还在进行中的条目，按磁盘上的产物重新定阶段。
            foreach (var item in items.Where(i => i.IsRunning)) ApplyDerivedState(item);
            // Cleared under the lock the UI reads with, so no progress panel outlives the run.
            lock (progressLock) active.Clear();
            services.EndPreventSleep();
            IsPreventingSleep = false;
            // Releasing the gate here means a run that was paused and then stopped does not leave
            // the next run paused.
            pauseGate.Resume();
            RunPlan = null;
            IsRunning = false;
            // Read before runCts is dropped; a run that ran to completion reports false unless
            // Stop was called.
            var stopped = ct.IsCancellationRequested;
            IsStopping = false;
            QuotaNote = null;
            runCts = null;
            // 跑完就卸掉语言识别模型，下一次用到时再加载。
            try { (services.Language as LinguaLanguageIdentifier)?.Unload(); }
            catch (Exception) { }
            // The folder name is shown only for the Subfolder layout; a trailing backslash is
            // trimmed so GetFileName returns the last segment.
            var folderName = style.Location == BatchOutputLocation.Subfolder && OutputFolder is { } f
                ? Path.GetFileName(f.TrimEnd('\\')) : null;
            // 完成数和失败数只算这一轮计划里的条目。
            var summary = new BatchRunSummary(
                planned.Count(i => burns(i) ? i.Stage == BatchStage.Done : i.Stage == BatchStage.Prepared),
                planned.Count(i => i.Stage == BatchStage.Failed),
                runSkippedByLanguage,
                skippedNoSubtitle,
                stopped,
                DateTime.UtcNow - startedAt,
                runTranslatedCharacters,
                folderName,
                runRecognized);
            // recognizeThisRun is reset only after the summary, since the plan and prepare loop
            // read it during the run.
            recognizeThisRun = false;
            LastSummary = summary;
            Log($"run [{label}] end: finished={summary.Finished} failed={summary.Failed} skippedByLanguage={runSkippedByLanguage} noSubtitle={skippedNoSubtitle} stopped={stopped} chars={runTranslatedCharacters}");
            Notify();
            // A throwing RunFinished handler is logged and swallowed, so it cannot turn a finished
            // run into a faulted runTask.
            try { RunFinished?.Invoke(summary); } catch (Exception ex) { Log($"run finished handler failed: {ex.Message}"); }
        }
    }

    /// <summary>
    /// The UI reads this during the run; the value is kept until the next run starts.
    /// </summary>
    public int RunTranslatedCharacters => runTranslatedCharacters;

    /// <summary>
    /// Without a burn phase, no item is written to the channel, so this only waits for the prepare
    /// loop to complete it.
    /// </summary>
    private static async Task DrainAsync(ChannelReader<BatchItem> reader)
    {
        await foreach (var _ in reader.ReadAllAsync()) { }
    }

    /// <summary>逐条准备字幕；准备好且要压制的送进通道。每条开始前先看暂停。</summary>
    private async Task PrepareLoopAsync(IReadOnlyList<BatchItem> pending, BatchStyle style, BatchOutputResolver resolver,
        ChannelWriter<BatchItem> ready, Func<BatchItem, bool> burns, CancellationToken ct)
    {
        try
        {
            // Items are prepared one at a time, in the order RunCoreAsync planned.
            foreach (var item in pending)
            {
                // The gate is checked only between items, so a user pause lets the current item
                // finish first.
                if (await pauseGate.WaitWhilePausedAsync(ct)) break;
                var prepared = await PrepareOneAsync(item, style, resolver, ct);
                // Only items that prepared successfully and that this run burns are queued;
                // TryWrite on an unbounded channel succeeds until the channel is completed.
                if (prepared && burns(item)) ready.TryWrite(item);
                // The token is also checked after the item, so a stop during a long item ends the
                // loop without starting another.
                if (ct.IsCancellationRequested) break;
            }
        }
        finally
        {
            // 收尾时清掉这一阶段的进度面板，并关上通道。
            SetActive(BatchRunPhase.Prepare, null);
            // Completing the channel in finally is what ends the burn loop's ReadAllAsync; without
            // it the run would never finish, even after an exception or a stop.
            ready.TryComplete();
        }
    }

    /// <summary>逐条压制通道里的条目，每条开始前先看暂停。</summary>
    private async Task BurnLoopAsync(ChannelReader<BatchItem> reader, BatchStyle style, BatchOutputResolver resolver, CancellationToken ct)
    {
        try
        {
            // The burn loop reads with no token so it only ends on channel completion; a stop is
            // noticed through the pause gate and the check after each item.
            await foreach (var item in reader.ReadAllAsync(CancellationToken.None))
            {
                // The same between-item check as in the prepare loop: a pause takes effect before
                // the next burn starts.
                if (await pauseGate.WaitWhilePausedAsync(ct)) break;
                await BurnOneAsync(item, style, resolver, ct);
                // Breaking here leaves any queued items unburned, still at their Prepared stage.
                if (ct.IsCancellationRequested) break;
            }
        }
        finally
        {
            SetActive(BatchRunPhase.Burn, null);
        }
    }

    /// <summary>
    /// The lock covers only the dictionary, and Notify runs after it is released, so Changed
    /// handlers never hold progressLock.
    /// </summary>
    private void SetActive(BatchRunPhase phase, BatchActiveProgress? progress)
    {
        lock (progressLock)
        {
            if (progress is null) active.Remove(phase);
            else active[phase] = progress;
        }
        Notify();
    }

    /// <returns>true 表示字幕文件已经就绪。</returns>
    private async Task<bool> PrepareOneAsync(BatchItem item, BatchStyle style, BatchOutputResolver resolver, CancellationToken ct)
    {
        // Mode and layout come from the run's captured style; the layout depends on the item's
        // orientation.
        var mode = style.EffectiveMode;
        var layout = style.LayoutFor(item.EffectiveOrientation);
        // Notes from an earlier run are cleared, so a skipped or converted item does not keep
        // stale text.
        SetStage(item, BatchStage.Preparing);
        item.SkipNote = null;
        item.SkipLanguageName = null;
        item.ConversionNote = null;
        item.ExportNote = null;
        SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare, LocText.L("读取字幕…"), null));

        string? temporary = null;
        try
        {
            // 没有字幕且这一轮带着识别时，先在本机识别出字幕；识别不成就停在这里。
            if (item.SiblingSrt == null && item.EmbeddedTrack == null && recognizeThisRun)
            {
                // After recognition the item has a sibling SRT, which the source choice below
                // picks up; a false result ends the item here, and recognition failures have
                // already gone through Fail.
                if (await RecognizeOneAsync(item, ct).ConfigureAwait(true)) SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare, LocText.L("读取字幕…"), null));
                else return false;
            }

            string source;
            // A sibling SRT is used before an embedded track when both are set.
            if (item.SiblingSrt != null) source = item.SiblingSrt;
            else if (item.EmbeddedTrack != null)
            {
                SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare, LocText.L("正在提取内嵌字幕…"), null));
                // The extracted file is recorded in temporary so the finally block deletes it.
                source = temporary = await EmbeddedSubtitles.ExtractAsync(services.Paths, item.Path, item.EmbeddedTrack.Index, ct);
            }
            else
            {
                Fail(item, LocText.L("找不到原始字幕文件"));
                return false;
            }

            IReadOnlyList<SrtCue> sourceCues;
            try
            {
                sourceCues = SrtParser.Parse(SubtitleTextFile.ReadAllText(source).Text);
            }
            catch (SrtParseException error) { Fail(item, LocText.Lf("原始字幕读不出来：{0}\n\n{1}\n{2}", error.Message, source, error.Detail)); return false; }
            catch (IOException error) { Fail(item, LocText.Lf("原始字幕读不出来：{0}\n\n{1}", error.Message, source)); return false; }

            // With a length limit set, long source cues are split by length before translation, so
            // each piece is translated on its own.
            if (style.SplitTiming == BatchSplitTiming.BeforeTranslation && layout.MaxCharsPerCue is int max)
                sourceCues = sourceCues.SelectMany(c => SentenceSplitter.ForceSplitByLength(c, max)).ToList();

            // Each cue gets an Id, which is used later to match translations back.
            var cues = sourceCues.Select(c => SubtitleCue.Create(c.Start, c.End, c.Text)).ToList();

            var prepared = resolver.PreparedSrtPath(item, mode);

            // 写不了输出目录就不开始翻译，免得白花额度。
            var unwritable = EnsureDirectoryWritable(Path.GetDirectoryName(prepared)!);
            // The check runs before any translation, so a bad output folder costs no service
            // quota.
            if (unwritable != null)
            {
                Fail(item, LocText.Lf("无法写入输出目录，翻译没有开始，未花费额度：{0}\n\n可以在「输出设置 → 更改输出位置…」换一个目录。", unwritable));
                return false;
            }

            // 原文已经是目标语言就不往翻译服务发，字幕照样生成。
            var skipNote = style.Translates
                ? SubtitleLanguageDetector.SkipNote(cues.Select(c => c.Text), style.TargetLanguageName, services.Language)
                : null;
            // The skip note is stored even when translation is off; in that case it is null.
            item.SkipNote = skipNote;
            // The catalog display name is used when the target matches; otherwise the raw target
            // name is used.
            item.SkipLanguageName = skipNote != null ? TranslationLanguageCatalog.Match(style.TargetLanguageName)?.DisplayName ?? style.TargetLanguageName : null;
            if (skipNote != null) Interlocked.Increment(ref runSkippedByLanguage);
            if (style.Translates && skipNote == null)
            {
                // Characters are added before the call; a script-only conversion later subtracts
                // them again.
                var characters = cues.Sum(c => CueText.Count(c.Text));
                Interlocked.Add(ref runTranslatedCharacters, characters);
                // InlineProgress calls back synchronously, so progress updates run on the thread
                // that reports them.
                var progress = new InlineProgress<TranslationProgress>(p =>
                {
                    // Progress shows only once at least one cue is done and the total is above
                    // zero, so the fraction never divides by zero.
                    if (p.Done is > 0 and var done && p.Total > 0)
                        SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare, LocText.Lf("翻译中 {0}/{1}", done, p.Total), (double)done / p.Total));
                });

                // Counts quota waits for this item only; each new item starts from zero.
                int quotaPauses = 0;
                TranslationRunResult outcome;
                while (true)
                {
                    // Built inside the loop, so credentials are loaded again after each wait and a
                    // key fixed during the pause is used.
                    var request = new TranslationRequest(style.Provider, style.TargetLanguageName, services.Credentials.Load(style.Provider), style.ScriptMode);
                    SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare, LocText.Lf("翻译中 · 共 {0} 条", cues.Count), null));
                    // ConfigureAwait(true) keeps the rest of this method on the captured context.
                    outcome = await services.Translate(cues, request, progress, ct).ConfigureAwait(true);
                    // A cancelled translation returns without Fail, so a stopped run is not
                    // counted as a failure for this item.
                    if (outcome.Cancelled || ct.IsCancellationRequested) return false;

                    // 只有配额或限流才停下来等，其他错误照常落成失败。
                    var lastError = outcome.LastError;
                    // Any other outcome, whether success or a non-quota error, leaves the loop and
                    // goes on to the checks below.
                    if (!(lastError?.IsQuotaOrRateLimit ?? false)) break;

                    // Quota pauses are capped at 20 per item; on the 21st quota or rate-limit
                    // error the loop exits and the item falls through to the untranslated-cue
                    // check below, which marks it Failed.
                    if (++quotaPauses > BatchQuotaNote.MaxPauses) break; // 给它一个出口：反复限额就按老路径落成失败
                    // The note records the attempt number and the service's message; its last
                    // argument flags one specific provider.
                    QuotaNote = new BatchQuotaNote(item.FileName, lastError!.Message, quotaPauses, style.Provider == TranslationProviderId.HyMT2);
                    Log($"quota pause #{quotaPauses} on {item.Key}: {lastError.Kind} status={lastError.StatusCode} translated={outcome.Translated.Count}/{cues.Count}");
                    // Copied to a local, so the lazily formatted text keeps this note after
                    // QuotaNote is cleared.
                    var pausedNote = QuotaNote;
                    SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare,
                        LocText.Of(() => pausedNote.ActiveText), null));
                    // The quota wait reuses the user's pause gate, so the burn loop also stops at
                    // its next item, and Resume clears QuotaNote and retries the same request with
                    // freshly loaded credentials.
                    pauseGate.Pause();
                    // Notify makes the UI show both the paused state and the quota note before the
                    // wait begins.
                    Notify();
                    // A stop during the quota wait leaves the item unfailed; the finally block in
                    // RunCoreAsync re-derives its stage from the files on disk.
                    if (await pauseGate.WaitWhilePausedAsync(ct)) return false;
                    // Cleared again here before the request is repeated.
                    QuotaNote = null;
                }

                // A script-conversion result means the text was converted rather than translated;
                // the note tells the user that no quota was spent.
                if (outcome.ScriptConversion is { } direction)
                {
                    // A script-only conversion did not use the translation service, so the
                    // characters added above are taken back out of the run total.
                    Interlocked.Add(ref runTranslatedCharacters, -characters);
                    // 不能改写用词的服务只转换了字形，说明里要讲清楚。
                    var localOnly = style.ScriptMode == ChineseScriptConversion.Mode.Idiomatic
                                    && !TranslationProviders.CanRewriteChineseScript(style.Provider);
                    // The provider is copied so the lazy display name uses this run's value.
                    var provider = style.Provider;
                    item.ConversionNote = new BatchNote(
                        localOnly ? LocText.L("简繁转换（仅字形）") : LocText.L("简繁转换"),
                        LocText.Lf("{0}：原文只差简繁，已直接转换字形，不花翻译额度。", LocText.Of(() => ChineseScriptConversion.Label(direction)))
                        + (localOnly ? LocText.Lf("\n\n「{0}」不能改写用词，只转换了字形。", LocText.Of(() => TranslationProviders.DisplayName(provider))) : LocText.Fixed("")),
                        BatchNoteTone.Neutral);
                }

                // Matched by cue Id; a blank or whitespace translation is stored as null rather
                // than as empty text.
                for (var i = 0; i < cues.Count; i++)
                    if (outcome.Translated.TryGetValue(cues[i].Id, out var pair))
                        cues[i] = cues[i] with { TranslatedText = string.IsNullOrWhiteSpace(pair.Translation) ? null : pair.Translation };

                // A cue counts as untranslated only if it has a letter or digit and no
                // translation, so cues of pure punctuation or blank text never fail the item.
                var untranslated = cues.Count(c => !c.HasTranslation && c.Text.Any(char.IsLetterOrDigit));
                // Either an error message from the service or any untranslated cue with text fails
                // the item, and no SRT is written.
                if (outcome.ErrorMessage != null || untranslated > 0)
                {
                    // 译文没拿回来时不写文件也不往后走，免得压出一份看起来正常的假产物。
                    var failedReason = outcome.ErrorMessage ?? LocText.Lf("{0} 条字幕没有拿到译文", untranslated);
                    Fail(item, LocText.L("翻译失败：") + failedReason + (outcome.ErrorDetail is { } detail ? LocText.L("\n\n服务商原话：") + detail : LocText.Fixed("")));
                    // Returning false keeps the item out of the burn channel.
                    return false;
                }
            }

            // 只跳过了翻译（同语言）时按只有原文输出。
            SubtitleExportMode effectiveMode = skipNote == null ? mode : SubtitleExportMode.OriginalOnly;
            // When translation was skipped as same-language, the output is original-only, whatever
            // mode was chosen.
            var serialized = Serialize(cues, effectiveMode);
            // With this timing choice, the serialized text is parsed again and re-split by length
            // after translation.
            if (style.SplitTiming == BatchSplitTiming.AfterTranslation && layout.MaxCharsPerCue is int maxChars)
                serialized = SplitAfterTranslation(serialized, maxChars);

            // The main SRT must be written before the item is marked Prepared, because
            // BurnOneAsync reads this exact path back.
            var writeError = WriteReplacing(prepared, serialized, item.Path);
            // A failed main write fails the item, so a burn never runs against a missing or stale
            // SRT.
            if (writeError != null)
            {
                // 成品字幕写不进去就不往下走，压制会读不到字幕文件。
                Fail(item, writeError);
                return false;
            }

            // Extra exports are written only when translation was not skipped as same-language.
            if (skipNote == null)
            {
                // 附加导出写不出来只记进说明，不让整个条目失败——主字幕已经落盘了。
                var failed = new List<LocText>();
                // Sorted so that extra files are written and reported in a stable order.
                foreach (var extra in style.EffectiveAdditionalSrtModes.OrderBy(m => m))
                {
                    var extraPath = resolver.PreparedSrtPath(item, extra);
                    // Each extra file goes through the same temp-write, recycle and move steps as
                    // the main one.
                    var extraError = WriteReplacing(extraPath, Serialize(cues, extra), item.Path);
                    if (extraError != null) failed.Add(LocText.Lf("{0}（{1}）", Path.GetFileName(extraPath), extraError));
                }
                if (failed.Count > 0)
                    item.ExportNote = new BatchNote(LocText.L("附加导出失败"),
                        LocText.L("主字幕已生成，不影响压制。以下附加字幕没有写入成功：") + LocText.Of(() => Loc.LList(failed.Select(f => f.ToString()))),
                        BatchNoteTone.Danger);
            }

            // Prepared is set only after the main SRT is on disk; the loop then queues the item if
            // it burns.
            SetStage(item, BatchStage.Prepared);
            item.FailureMessage = null;
            Log($"prepared {item.Key} -> {prepared} ({cues.Count} cues, skip={skipNote != null}, conversion={item.ConversionNote != null})");
            return true;
        }
        catch (OperationCanceledException) { return false; } // 主循环会据此停止，别当成失败条目记下来
        catch (EmbeddedSubtitles.ExtractException error) { Fail(item, error.Reason + "\n\n" + error.Detail); return false; }
        catch (Exception error)
        {
            // Any other error fails the item with a prefix that depends on whether this run
            // translates; the full exception goes to the log.
            Fail(item, (style.Translates ? LocText.L("翻译失败：") : LocText.L("生成字幕失败：")) + error.Message);
            Log($"prepare {item.Key} failed: {error}");
            return false;
        }
        finally
        {
            // The extracted embedded track is a temp file and is deleted whatever the result.
            if (temporary != null) { try { File.Delete(temporary); } catch (Exception) { } }
            // The prepare panel for this item is cleared whichever way the method exits.
            SetActive(BatchRunPhase.Prepare, null);
        }
    }

    /// <summary>按导出模式把字幕写成 SRT 文本。</summary>
    private static string Serialize(IReadOnlyList<SubtitleCue> cues, SubtitleExportMode mode)
        => SrtParser.Serialize(cues.Select(c => new SrtCue(c.Start, c.End, SubtitleExportModes.DisplayText(c, mode, PunctuationDisplay.Show))));

    /// <summary>
    /// 翻译之后再把超长的句子按长度拆开；解析不了就原样返回。
    /// </summary>
    public static string SplitAfterTranslation(string srtText, int maxChars)
    {
        // A failed parse returns the text as it was, so the split is skipped rather than losing
        // the subtitle.
        try { return SrtParser.Serialize(SrtParser.Parse(srtText).SelectMany(c => SentenceSplitter.ForceSplitByLength(c, maxChars))); }
        catch (SrtParseException) { return srtText; } // 解析不了就不拆
    }

    /// <summary>
    /// Writes the content to a temp file, recycles any existing product, then moves the temp into
    /// place; returns a message on failure and null on success.
    /// </summary>
    private static LocText? WriteReplacing(string path, string content, string sourceVideo)
    {
        // The temp name sits next to the target so that File.Move stays on the same volume.
        var temp = path + ".galvilia-tmp";
        try
        {
            // UTF8Encoding(true) writes a byte-order mark, so the SRT is UTF-8 with BOM.
            File.WriteAllText(temp, content, new System.Text.UTF8Encoding(true));
            // 旧成品不硬删：挪不进回收站就放弃这次写入并报出来。
            if (File.Exists(path) && !RecycleBin.Recycle(path, new[] { sourceVideo }))
            {
                // If recycling fails the new content is thrown away, and the old product stays in
                // place untouched.
                File.Delete(temp);
                return LocText.Lf("旧的成品字幕无法移到回收站，新字幕没有保存：{0}", Path.GetFileName(path));
            }
            // Move does not overwrite; if a file appears at the path after recycling, Move throws
            // and the catch removes the temp.
            File.Move(temp, path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removing the temp is best effort; the returned message describes the original
            // failure.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            return LocText.Lf("写入成品字幕失败：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Burns one Prepared item: it checks media, encoders, font and output folder, reads the
    /// prepared SRT back, builds ASS, runs the converter, then moves the output to the expected
    /// name.
    /// </summary>
    private async Task BurnOneAsync(BatchItem item, BatchStyle style, BatchOutputResolver resolver, CancellationToken ct)
    {
        var mode = style.EffectiveMode;
        var layout = style.LayoutFor(item.EffectiveOrientation);
        try
        {
            var media = item.Media;
            // These checks fail the item before its stage becomes Burning and before any burn
            // panel is shown.
            if (media == null || !media.HasVideo) { Fail(item, LocText.L("没有可用的媒体信息，压制不了。")); return; }

            var encoders = services.Encoders();
            // Encoders come from a detection that may not have finished; StartBlockReason reports
            // this case before a start.
            if (encoders == null) { Fail(item, LocText.L("视频编码器还没检测完，压制没有开始。")); return; }

            var font = FontFor(style);
            // The run's captured style picks the font; an unmatched key falls back to the default
            // font.
            if (font is null) { Fail(item, LocText.L("找不到内置字幕字体，压制没有开始。请重新安装 Galvilia。")); return; }

            // The final product path; the converter is asked to write into its directory under
            // this base name and extension.
            var burned = resolver.BurnedPath(item, mode);
            // 成品目录写不了就不开始压制。
            var outputDirectory = Path.GetDirectoryName(burned)!;
            var unwritable = EnsureDirectoryWritable(outputDirectory);
            if (unwritable != null)
            {
                Fail(item, LocText.Lf("无法写入成品视频的保存位置，压制没有开始：{0}\n\n可以在「输出设置 → 更改输出位置…」换一个目录。", unwritable));
                return;
            }

            SetStage(item, BatchStage.Burning);
            SetActive(BatchRunPhase.Burn, new BatchActiveProgress(item.Key, BatchRunPhase.Burn, LocText.L("压制中"), 0));

            // The burn reads the prepared SRT back from disk rather than using in-memory cues, so
            // items that were already Prepared before the run burn the same way as new ones.
            var prepared = SrtParser.Parse(SubtitleTextFile.ReadAllText(resolver.PreparedSrtPath(item, mode)).Text);
            // The probed width and height set the ASS canvas, so sizes and positions follow the
            // video's frame.
            var ass = BuildBurnAss(prepared, media, layout, mode, font, style.Emphasis);

            var containerExtension = Path.GetExtension(burned).TrimStart('.');
            var summary = BurnSummary(style, layout, font);
            // Bitrate modes and values come from the quality setting and the probed media.
            var (videoMode, videoKbps, audioMode, audioKbps) = BatchRules.BitrateFor(style.Quality, media);

            var burnJob = new SubtitleBurnJob(ass, services.FontsDir, containerExtension, null, videoMode, videoKbps, audioMode, audioKbps, services.FastStart(), prepared.Count, summary)
            {
                AudioStreamIndex = ConvertArguments.DefaultAudioIndex(media)
            };
            // Each burn is a full re-encode under a fixed preset id, written to the product's
            // directory.
            var burn = new ConvertRequest(media, new ConvertPreset
            {
                Id = "batch.burn",
                Name = Loc.L("批量字幕烧录"),
                Mode = ConvertMode.Reencode,
                FastStart = burnJob.FastStart,
            }, outputDirectory) { SubtitleBurn = burnJob, OutputBaseName = Path.GetFileNameWithoutExtension(burned),
                OutputExtension = containerExtension };

            // Fractions are clamped to the range 0 to 1 before display.
            var progress = new InlineProgress<ConvertProgress>(p =>
                SetActive(BatchRunPhase.Burn, new BatchActiveProgress(item.Key, BatchRunPhase.Burn, LocText.L("压制中"), Math.Clamp(p.Fraction, 0, 1))));
            // The converter gets the run token, so Stop cancels an encode in progress.
            var outcome = await new Converter(services.Paths, services.LogDirectory).RunAsync(burn, encoders, progress, ct).ConfigureAwait(true);

            // A cancelled burn leaves the stage at Burning; RunCoreAsync's finally block
            // re-derives it from disk.
            if (outcome.Status == ConvertStatus.Cancelled) return;
            // A null output path counts as a failure even when the status is not Failed.
            if (outcome.Status == ConvertStatus.Failed || outcome.OutputPath is not { } outputPath)
            {
                Fail(item, LocText.L("生成视频失败：") + (outcome.UserMessage ?? LocText.L("未知错误")) + "\n\n"
                    + (outcome.Detail ?? LocText.Fixed("")) + (outcome.LogPath is { } logPath ? LocText.L("\n日志：") + logPath : LocText.Fixed("")));
                return;
            }
            // 输出到了别的名字上才需要挪一次；挪之前旧成品先进回收站。
            if (!string.Equals(Path.GetFullPath(outputPath), Path.GetFullPath(burned), StringComparison.OrdinalIgnoreCase))
            {
                // The old product is recycled before the move; if that fails, the item fails and
                // the new output stays where the converter put it.
                if (!RecycleBin.Recycle(burned, new[] { item.Path }))
                {
                    // The new output is left under the converter's name, so no encoded video is
                    // lost when the old one cannot be recycled.
                    Fail(item, LocText.Lf("旧的成品视频删不掉（进不了回收站），新成品先放在「{0}」，请手动处理旧文件后重试。", Path.GetFileName(outputPath)));
                    return;
                }
                // Move does not overwrite, and the recycle above has cleared the target path.
                File.Move(outputPath, burned);
            }

            SetStage(item, BatchStage.Done);
            item.FailureMessage = null;
            // Recomputed now that the stage is Done, because the note for finished items compares
            // the found product with the expected one.
            item.ContainerNote = ContainerNoteFor(item);
            Log($"burned {item.Key} -> {burned} (encoder {outcome.EncoderUsed}){(outcome.Notes.Count > 0 ? " notes: " + string.Join(" / ", outcome.Notes) : "")}");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error)
        {
            Fail(item, LocText.L("生成视频失败：") + error.Message);
            Log($"burn {item.Key} failed: {error}");
        }
        finally { SetActive(BatchRunPhase.Burn, null); }
    }

    /// <summary>
    /// Font size and vertical position are clamped by SubtitleAppearance, so a layout outside its
    /// ranges still renders.
    /// </summary>
    public static SubtitleAppearance AppearanceFor(BatchLayout layout, SubtitleExportMode mode, SubtitleFontOption font, SubtitleEmphasisStyle emphasis = SubtitleEmphasisStyle.WhiteShadow)
        => new()
        {
            FontKey = font.Key,
            Emphasis = emphasis,
            FontSize = SubtitleAppearance.ClampFontSize(layout.FontSize),
            VerticalPosition = SubtitleAppearance.ClampPosition(layout.VerticalPosition),
            DisplayMode = mode,
        };

    /// <summary>
    /// Example: a VerticalPosition of 0.08 shows as "8%", and a font size of 42.4 shows as "42".
    /// </summary>
    public static string BurnSummary(BatchStyle style, BatchLayout layout, SubtitleFontOption font)
        => Loc.Lf("{0} · 字号 {1:0} · 底距 {2:0}% · {3} · {4} · 画质{5}",
            BatchChoices.ModeName(style.EffectiveMode), layout.FontSize, layout.VerticalPosition * 100, font.DisplayName,
            SubtitleEmphasisStyles.DisplayName(style.Emphasis), BatchChoices.DisplayName(style.Quality));

    public static string BuildBurnAss(IReadOnlyList<SrtCue> cues, MediaInfo media, BatchLayout layout, SubtitleExportMode mode, SubtitleFontOption font, SubtitleEmphasisStyle emphasis = SubtitleEmphasisStyle.WhiteShadow)
        => BuildBurnAss(cues, media.Width, media.Height, layout, mode, font, emphasis);

    public static string BuildBurnAss(IReadOnlyList<SrtCue> cues, int width, int height, BatchLayout layout, SubtitleExportMode mode, SubtitleFontOption font, SubtitleEmphasisStyle emphasis)
        => SubtitleAssBuilder.Build(cues.Select(c => new AssCue(c.Start, c.End, c.Text, null)), width, height, AppearanceFor(layout, mode, font, emphasis), font);

    // ---------- 估算 ----------

    public async Task<BatchRunEstimate> EstimateAsync(bool includeBurn, CancellationToken ct = default, IReadOnlyList<BatchItem>? reburn = null)
    {
        var style = Style;
        var resolver = Resolver;
        var mode = style.EffectiveMode;
        // A given reburn list replaces the selection-based scope; with the default scope,
        // NoSubtitle items are not estimated.
        var scope = reburn?.ToList() ?? SelectedItems.Where(i => i.Stage == BatchStage.SubtitleReady || (includeBurn && i.Stage == BatchStage.Prepared)).ToList();
        // Everything needed from items, style and the resolver is captured here on the calling
        // thread, so the background loop reads no mutable manager state.
        var jobs = scope.Select(i => new
        {
            Item = i,
            i.SiblingSrt,
            Embedded = i.EmbeddedTrack != null,
            i.Stage,
            Layout = style.LayoutFor(i.EffectiveOrientation),
            Prepared = resolver.PreparedSrtPath(i, mode),
            Burned = resolver.BurnedPath(i, mode),
            Plan = includeBurn && i.Media != null ? BatchRules.PlanFor(style.Quality, i.Media) : null
        }).ToList();
        var services = Services;

        // Runs on the thread pool and checks ct before each item; the result is awaited back on
        // the caller's context.
        return await Task.Run(() =>
        {
            var chars = 0;
            var translated = 0;
            var skipped = 0;
            var skippedChars = 0;
            var converted = 0;
            var embeddedUnknown = 0;
            double burnSeconds = 0;
            long outputBytes = 0;
            var perVolume = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var outputFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var j in jobs)
            {
                ct.ThrowIfCancellationRequested();
                // The prepared SRT's folder is checked for writability even when nothing is
                // burned.
                outputFolders.Add(Path.GetDirectoryName(j.Prepared)!);

                if (j.Plan != null)
                {
                    // Burn time and size are estimated only when a plan exists, which needs
                    // burning on and probed media.
                    burnSeconds += BatchRunEstimate.BurnSecondsEstimate(j.Item.DurationSeconds, j.Item.Width, j.Item.Height);
                    var bytes = BatchRunEstimate.OutputBytesEstimate(j.Item.DurationSeconds, j.Plan.VideoKbps, j.Plan.AudioKbps);
                    outputBytes += bytes;
                    // Disk space is added up per volume root, so two output folders on the same
                    // disk share one budget.
                    var volume = Path.GetPathRoot(Path.GetFullPath(j.Burned)) ?? j.Burned;
                    // GetValueOrDefault gives 0 for a volume seen for the first time, so this sums
                    // bytes per volume.
                    perVolume[volume] = perVolume.GetValueOrDefault(volume) + bytes;
                    outputFolders.Add(Path.GetDirectoryName(j.Burned)!);
                }

                // Characters are counted only for translated items that still need preparing;
                // items being burned again add to disk use alone.
                if (!style.Translates || j.Stage != BatchStage.SubtitleReady) continue;
                // Items without a sibling SRT cannot be counted here; embedded ones are tallied as
                // unknown.
                if (j.SiblingSrt == null)
                {
                    // 内嵌字幕没法在这里读，只计数。
                    if (j.Embedded) embeddedUnknown++;
                    continue;
                }

                // Per-file counts come from EstimateOne; a missing or zero count adds nothing.
                var entry = EstimateOne(j.SiblingSrt, j.Layout, style, services);
                if (entry == null || entry.Characters <= 0) continue;
                if (entry.LanguageSkipped) { skipped++; skippedChars += entry.Characters; }
                else if (entry.ScriptConverted) converted++;
                else { chars += entry.Characters; translated++; }
            }

            string? unwritableFolder = null, unwritableReason = null;
            // Folders are tried in name order, and the first unwritable one is reported.
            foreach (var folder in outputFolders.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var reason = ProbeWritableWithoutCreating(folder);
                if (reason == null) continue;
                unwritableFolder = folder;
                unwritableReason = reason;
                break;
            }

            (long? Free, long Needed, string? Volume) tightest = (null, 0, null);
            // Starts at infinity, so the first volume with known free space becomes the tightest.
            var headroom = double.PositiveInfinity;
            foreach (var (volume, needed) in perVolume)
            {
                // Volumes whose free space cannot be read are skipped and never reported as
                // tightest.
                var free = services.FreeSpace(volume);
                if (free == null) continue;
                // A 20% margin is kept: 10 GB needed on a disk with 11 GB free leaves -1 GB, which
                // makes that disk the tightest.
                var left = free.Value - needed * BatchRunEstimate.SpaceHeadroom;
                // Example: a disk with 50 GB free and 10 GB needed keeps 50 minus 12, so 38 GB
                // left, and loses to any disk with less left.
                if (left < headroom) { headroom = left; tightest = (free, needed, volume); }
            }
            // Free space is reported for the tightest volume only, so the result describes the
            // worst disk.
            return new BatchRunEstimate
            {
                TranslationCharacters = chars,
                TranslatedItemCount = translated,
                LanguageSkippedItemCount = skipped,
                LanguageSkippedCharacters = skippedChars,
                ScriptConvertedItemCount = converted,
                EmbeddedUnknownCount = embeddedUnknown,
                BurnSeconds = burnSeconds,
                OutputBytes = outputBytes,
                FreeBytes = tightest.Free,
                NeededOnTightestVolume = tightest.Needed,
                TightestVolume = tightest.Volume,
                UnwritableFolder = unwritableFolder,
                UnwritableReason = unwritableReason,
            };
        }, ct).ConfigureAwait(true);
    }

    /// <summary>只探测能不能写、不建目录。开始处理时用 EnsureDirectoryWritable。</summary>
    public static string? ProbeWritableWithoutCreating(string folder)
    {
        try
        {
            // Example: for "D:\Out\New" where only "D:\Out" exists, the probe file is written in
            // "D:\Out".
            var full = Path.GetFullPath(folder);
            // The nearest existing parent is tested, so the estimate creates no folders; a file in
            // the way or a missing drive is reported instead.
            while (!Directory.Exists(full))
            {
                if (File.Exists(full)) return Loc.Lf("路径上的「{0}」是一个文件，不是文件夹，建不出输出目录", Path.GetFileName(full));
                var up = Path.GetDirectoryName(full);
                // Reached when the walk runs out of parents without finding a folder, such as a
                // drive that does not exist.
                if (string.IsNullOrEmpty(up) || up == full) return Loc.L("找不到这个位置所在的盘");
                full = up;
            }
            var probe = Path.Combine(full, $".galvilia-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            try { File.Delete(probe); } catch (Exception) { }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // A permission error gets its own short reason; other errors pass their message
            // through.
            return ex is UnauthorizedAccessException ? Loc.L("没有写入权限") : ex.Message;
        }
    }

    public static long? AvailableFreeSpace(string path)
    {
        try
        {
            // Any error, including a path with no root, gives null rather than throwing.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception) { return null; }
    }

    /// <summary>预览里要画出来的一句字幕；读不到真字幕就用示例文字。</summary>
    public PreviewText PreviewTextFor(BatchItem item, BatchStyle style)
    {
        // Uses the style passed in rather than the current Style, so previews can show choices
        // that are not yet applied.
        var mode = style.EffectiveMode;
        var layout = style.LayoutFor(item.EffectiveOrientation);
        // With a known duration, the still is taken at 15% of the video, but never before 0.1 s;
        // with an unknown duration it is taken at 0.
        var stillSeconds = item.DurationSeconds > 0 ? Math.Max(0.1, item.DurationSeconds * 0.15) : 0;

        // A prepared SRT shows the real output, so it wins over the source and the sample text.
        if (FirstCue(new BatchOutputResolver(style, OutputFolder).PreparedSrtPath(item, mode), null) is { } prepared)
            return new PreviewText(prepared.Text, false, null, Mid(prepared, item), false);

        // The source is split the way the run would split it before translation, so the preview
        // matches the first output cue.
        if (item.SiblingSrt is string sibling
            && FirstCue(sibling, style.SplitTiming == BatchSplitTiming.BeforeTranslation ? layout.MaxCharsPerCue : null) is { } source)
        {
            // Used only in the note for translated-only mode.
            var target = TranslationLanguageCatalog.Match(style.TargetLanguageName)?.DisplayName ?? style.TargetLanguageName;
            // Two-line modes put a fixed sample line where the translation will go; any other mode
            // gets the sample on the first line.
            return mode switch
            {
                SubtitleExportMode.OriginalOnly => new PreviewText(source.Text, false, null, Mid(source, item), false),
                SubtitleExportMode.TranslatedOnly => new PreviewText(
                    source.Text, true, Loc.Lf("预览暂用原文，成品中这里是{0}译文。", target), Mid(source, item), false),
                SubtitleExportMode.Bilingual => new PreviewText(
                    source.Text + "\nThis line shows the second row", true,
                    Loc.L("第二行为示例文字，成品中是译文。"), Mid(source, item), false),
                _ => new PreviewText(
                    "This line shows the second row\n" + source.Text, true,
                    Loc.L("第一行为示例文字，成品中是译文。"), Mid(source, item), false)
            };
        }

        // With no real text, the sample text is laid out like the chosen mode and shown at the
        // still point.
        return new PreviewText(
            BatchChoices.IsTwoLine(mode) ? mode == SubtitleExportMode.Bilingual ? $"{BatchStylePreview.SampleCueText}\nThis line shows the second row" : $"This line shows the second row\n{BatchStylePreview.SampleCueText}" : BatchStylePreview.SampleCueText,
            true,
            Loc.L("文字为示例，字号、位置、字体和描边与成品一致。"), stillSeconds, true);
    }

    /// <summary>读不了、解析失败或没有非空字幕时返回 null。</summary>
    private static SrtCue? FirstCue(string path, int? maxChars)
    {
        try
        {
            // A missing file is not an error; it simply gives null.
            if (!File.Exists(path)) return null;
            IEnumerable<SrtCue> cues = SrtParser.Parse(SubtitleTextFile.ReadAllText(path).Text);
            // Splitting is lazy, so it is applied only to cues up to the first non-blank one.
            if (maxChars is int max) cues = cues.SelectMany(c => SentenceSplitter.ForceSplitByLength(c, max));
            // 跳过空白句。
            foreach (var cue in cues)
                if (!string.IsNullOrWhiteSpace(cue.Text)) return cue;
            return null;
        }
        catch (Exception ex) when (ex is SrtParseException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Picks the cue's midpoint, kept inside the video. Example: a cue from 10 to 14 seconds gives
    /// 12; with a duration of 11 seconds it is clamped to 10.95.
    /// </summary>
    private static double Mid(SrtCue cue, BatchItem item)
    {
        var middle = (cue.Start + cue.End) / 2;
        return item.DurationSeconds > 0
            ? Math.Clamp(middle, 0, Math.Max(0, item.DurationSeconds - 0.05))
            : Math.Max(0, middle);
    }

    /// <summary>横屏、竖屏各挑一条视频，合成一张带字幕的样式预览。</summary>
    /// <remarks>
    /// 取不到画面时记下原因，不拿占位画面冒充预览。
    /// </remarks>
    public async Task<IReadOnlyList<StylePreviewSample>> StylePreviewSamplesAsync(IEnumerable<BatchItem> candidates, CancellationToken ct = default)
    {
        var style = Style;
        var list = candidates.ToList();
        var samples = new List<StylePreviewSample>();
        // At most one sample per orientation, landscape first; an orientation with no candidates
        // is skipped.
        foreach (var orientation in new[] { VideoOrientation.Landscape, VideoOrientation.Portrait })
        {
            var ofOrientation = list.Where(i => i.EffectiveOrientation == orientation).ToList();
            if (ofOrientation.Count == 0) continue;
            // 先挑有真字幕的，其次有任何真内容的，最后随便一条。
            var probes = ofOrientation.Select(i => (Item: i, Text: PreviewTextFor(i, style))).ToList();
            // An item with a real prepared or source cue comes first, then any with real content,
            // then the first item.
            var item = probes.FirstOrDefault(p => !p.Text.IsSample).Item ?? probes.FirstOrDefault(p => !p.Text.NothingReal).Item
                       ?? probes[0].Item;
            // The text already computed for the chosen item is reused rather than read again.
            var text = probes.First(p => p.Item == item).Text;
            byte[]? png = null;
            string? failure = null;
            var media = item.Media;
            // When no frame can be made, the sample is still added, with failure text and a null
            // image.
            if (media == null || !media.HasVideo)
                failure = Loc.L("取不到画面：没有读出这个视频的媒体信息");
            else if (FontFor(style) is not { } font)
                failure = Loc.L("找不到字幕字体");
            else try
            {
                // The cue runs from 0 to StillCueEnd so it covers whatever time the frame is taken
                // at.
                var ass = BuildBurnAss([new SrtCue(0, StillCueEnd, text.Text)], media.Width, media.Height, style.LayoutFor(orientation), style.EffectiveMode, font, style.Emphasis);
                // The frame time comes from the preview text, so the still shows the moment when
                // that cue would appear.
                png = await BatchStylePreview.ComposeAsync(services.Paths, item.Path, text.TimeSeconds, ass, services.FontsDir, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                failure = Loc.L("取不到画面：") + ex.Message;
            }
            // The item's own size is reported with the sample.
            samples.Add(new StylePreviewSample(orientation, item.Key, png, failure, text.IsSample, text.Note, text.TimeSeconds, item.Width, item.Height));
        }
        return samples;
    }

    /// <summary>按给定样式把一帧画面和字幕合成出来，给样式面板实时预览。</summary>
    public async Task<LivePreviewResult> RenderLivePreviewAsync(string? focusKey, VideoOrientation orientation, BatchStyle style, CancellationToken ct = default)
    {
        // Only selected items with video in the requested orientation are candidates.
        var candidates = items.Where(i => selected.Contains(i.Key) && i.EffectiveOrientation == orientation && i.Media is { HasVideo: true }).ToList();
        // A focus key may name an item of another orientation or one without video; the check
        // below drops an item without video.
        var focused = focusKey is { } key ? items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase)) : null;
        // With no focus key, an item that has a sidecar or prepared subtitle is chosen before any
        // other selected item.
        focused ??= candidates.FirstOrDefault(i => i.SiblingSrt != null || File.Exists(new BatchOutputResolver(style, OutputFolder).PreparedSrtPath(i, style.EffectiveMode))) ?? candidates.FirstOrDefault();
        var item = focused;
        // An item without video falls back to the placeholder frame rather than failing.
        if (item?.Media is not { HasVideo: true }) item = null;
        // Unlike the sample previews, a missing font throws here.
        var font = FontFor(style) ?? throw new InvalidOperationException(Loc.L("找不到字幕字体"));
        // A focused item keeps its own orientation even when a different one was requested.
        var orientationForFrame = item?.EffectiveOrientation ?? orientation;
        var text = item is not null
            ? PreviewTextFor(item, style)
            : new PreviewText(BatchChoices.IsTwoLine(style.EffectiveMode) ? $"{BatchStylePreview.SampleCueText}\nThis line shows the second row" : BatchStylePreview.SampleCueText, true,
                Loc.Lf("勾选项里没有{0}视频，这里用示例画面，字号和位置与成品一致。", BatchChoices.DisplayName(orientation)), 0, false);

        // With no item, the placeholder canvas is 1920 by 1080, or 1080 by 1920 for portrait.
        var (width, height) = item is null
            ? (orientationForFrame == VideoOrientation.Portrait ? 1080 : 1920, orientationForFrame == VideoOrientation.Portrait ? 1920 : 1080)
            : (item.Width, item.Height);
        // Frames are cached, so repeated renders for the same item and time reuse one extracted
        // image.
        var frame = await PreviewFrameAsync(item, orientationForFrame, text.TimeSeconds, ct);
        var ass = BuildBurnAss([new SrtCue(0, StillCueEnd, text.Text)], width, height, style.LayoutFor(orientationForFrame), style.EffectiveMode, font, style.Emphasis);
        // The frame is passed as a file with no time, so the subtitle is composed over that still.
        var image = await BatchStylePreview.ComposeAsync(services.Paths, frame, null, ass, services.FontsDir, ct);
        return new LivePreviewResult(image, orientationForFrame, item?.Key, text.IsSample, text.Note);
    }

    /// <summary>抽一帧预览画面并缓存；没有视频时生成占位画面。</summary>
    private async Task<string> PreviewFrameAsync(BatchItem? item, VideoOrientation orientation, double time, CancellationToken ct)
    {
        // Cached frames are keyed by path and time to three decimals, and placeholders by
        // orientation only.
        var key = item == null ? "placeholder|" + orientation : $"{item.Path}|{time:0.000}";
        // A cached path is used only while its file still exists; a deleted temp frame is made
        // again.
        lock (previewFrames) { if (previewFrames.TryGetValue(key, out var cached) && File.Exists(cached)) return cached; }

        // All preview frames share one temp folder, which is created on demand.
        var directory = Path.Combine(SubtitleRasterizer.TempDir(), "batch-preview");
        Directory.CreateDirectory(directory);
        // A new name each time, so a cached file is never overwritten.
        var path = Path.Combine(directory, $"frame-{Guid.NewGuid():N}.png");
        if (item == null)
            await BatchStylePreview.CreatePlaceholderAsync(services.Paths, orientation, path, ct);
        else
            await BatchStylePreview.ExtractFrameAsync(services.Paths, item.Path, time, BatchStylePreview.LivePreviewMaxHeight, item.Height, path, ct);
        // The cache points at the newest file written for the key.
        lock (previewFrames) previewFrames[key] = path;
        return path;
    }

    /// <summary>
    /// Deletes every cached frame file and empties both caches; failures to delete are ignored.
    /// </summary>
    public void ClearPreviewCache()
    {
        string[] files;
        // The list is copied under the lock and the files are deleted outside it, so slow disk
        // work does not hold the lock.
        lock (previewFrames) { files = [.. previewFrames.Values]; previewFrames.Clear(); }
        foreach (var file in files) { try { File.Delete(file); } catch (Exception) { } }
        // Clearing the estimate cache here too means a rescan or clear does not reuse old
        // character counts.
        lock (estimateCache) estimateCache.Clear();
    }

    // ---------- 字幕识别 ----------

    /// <summary>开始前查出来的识别器状态。没有识别器时不查。</summary>
    public CapabilityResult? RecognitionCheck { get; private set; }
    public bool IsCheckingRecognition { get; private set; }
    /// <summary>这一轮是不是真的带着识别在跑。</summary>
    public bool RecognizesThisRun => IsRunning && recognizeThisRun;

    /// <summary>
    /// Ok gives an empty string; NotInstalled and Outdated give install or upgrade guidance, and
    /// any other outcome uses the check's own detail when present.
    /// </summary>
    public static string RecognitionGuidance(CapabilityResult result) => result.Outcome switch
    {
        CapabilityOutcome.Ok => "",
        CapabilityOutcome.NotInstalled => Loc.L("没有检测到 BreezeWhisper，请先安装；也可以给视频准备同名 .srt 后重新扫描"),
        CapabilityOutcome.Outdated => Loc.L("BreezeWhisper 版本太旧，请升级到最新版"),
        _ => result.Detail ?? Loc.L("BreezeWhisper 没有响应，请确认已安装最新版本"),
    };

    /// <summary>
    /// False when no recognizer is configured.
    /// </summary>
    public bool RecognitionUsesBreezeWhisper => services.Recognizer?.UsesBreezeWhisper ?? false;

    /// <summary>开始前查一次识别器。没有识别器或没有缺字幕的条目时不查；查过且可用，这一轮才识别。</summary>
    private async Task<bool> PrepareRecognitionAsync(int noSubtitleCount)
    {
        // Both are reset first, so a run with no recognizer or no NoSubtitle items never inherits
        // an earlier result.
        recognizeThisRun = false;
        RecognitionCheck = null;
        var recognizer = services.Recognizer;
        // No check is made when nothing would be recognized.
        if (recognizer == null || noSubtitleCount == 0) return false;
        IsCheckingRecognition = true;
        Notify();
        try
        {
            // The check takes no token, so Stop cannot interrupt it; StartAsync refuses to start
            // again while IsCheckingRecognition is true.
            RecognitionCheck = await recognizer.CheckAsync(CancellationToken.None).ConfigureAwait(true);
            Log($"recognition check: {RecognitionCheck.Outcome} {RecognitionCheck.Install?.Version} {RecognitionCheck.Detail}");
        }
        catch (Exception ex)
        {
            // Any exception during the check counts as unreachable, with its message as the
            // detail.
            RecognitionCheck = new CapabilityResult(CapabilityOutcome.Unreachable, null, null, ex.Message);
            Log($"recognition check failed: {ex}");
        }
        finally
        {
            IsCheckingRecognition = false;
            Notify();
        }
        // The check result is also stored in recognizeThisRun, which RunCoreAsync and
        // PrepareOneAsync read later.
        return recognizeThisRun = RecognitionCheck.Outcome == CapabilityOutcome.Ok;
    }

    /// <summary>
    /// 这个视频没有字幕：在本机识别出字幕，结果落到视频旁边的同名 .srt——
    /// 识别一次，之后要翻译、要输出都直接用。
    /// </summary>
    private async Task<bool> RecognizeOneAsync(BatchItem item, CancellationToken ct)
    {
        // Recognized subtitles are saved next to the video under the same name, so a later scan
        // finds them as a sidecar.
        var destination = System.IO.Path.ChangeExtension(item.Path, ".srt");

        // 视频旁边已经有能读的同名字幕就直接用，别重做一遍。
        if (SiblingSrt(item.Path) is { } existingSrt)
        {
            // An existing sidecar is adopted instead of recognizing; this covers one added after
            // the scan.
            AdoptSibling(item, existingSrt);
            return true;
        }

        // 识别结果要写到视频旁边，先确认那里能写。
        var directoryProblem = EnsureDirectoryWritable(System.IO.Path.GetDirectoryName(destination)!);
        // Checked before the long recognition step, so an unwritable source folder fails the item
        // at once.
        if (directoryProblem != null)
        {
            Fail(item, LocText.L("无法写入源视频所在的文件夹，识别没有开始。") + "\n\n" + directoryProblem);
            return false;
        }

        // Reached only when recognizeThisRun is true, which PrepareRecognitionAsync sets only when
        // a recognizer is present.
        var recognizer = services.Recognizer!;
        var usesBreezeWhisper = recognizer.UsesBreezeWhisper;
        SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare,
            usesBreezeWhisper ? LocText.L("正在用 BreezeWhisper 识别字幕…") : LocText.L("正在识别字幕…"), null));

        // Recognition progress goes to the prepare panel with the recognizer's phase text and
        // fraction.
        var outcome = await LiveTranscript.RunAsync(item.Path, () => recognizer.RecognizeAsync(item.Path, progress =>
            SetActive(BatchRunPhase.Prepare, new BatchActiveProgress(item.Key, BatchRunPhase.Prepare,
                (usesBreezeWhisper ? LocText.L("BreezeWhisper 识别 · ") : LocText.L("识别字幕 · ")) + LocText.Of(() => recognizer.PhaseText(progress.Phase)), progress.Fraction)), ct))
            .ConfigureAwait(true);

        // Any outcome not handled below falls through to return false.
        switch (outcome)
        {
            case TranscribeOutcome.Cancelled:
                // A cancelled recognition is not recorded as a failure; the run's stop handling
                // takes over.
                return false;
            case TranscribeOutcome.Failed failure:
                Log($"recognize {item.Path}: failed {failure.ErrorCode} {failure.Message} :: {failure.Detail}");
                // The detail is added only when it is non-empty and differs from the message.
                Fail(item, LocText.Fixed(failure.Detail is { Length: > 0 } detail && detail != failure.Message
                    ? failure.Message + "\n\n" + detail : failure.Message));
                return false;
            case TranscribeOutcome.Succeeded ok:
                // Segments that fail the sanity check are rejected, and no file is written.
                if (RecognitionSanityCheck.Problem(BreezeWhisperClient.ForSanityCheck(ok.Segments)) != null)
                {
                    Log($"recognize {item.Path}: rejected by sanity check");
                    // The failure text is computed again when the message is shown, so it follows
                    // the current display language.
                    Fail(item, LocText.Of(() => RecognitionSanityCheck.Problem(BreezeWhisperClient.ForSanityCheck(ok.Segments)) ?? ""));
                    return false;
                }
                var segmentation = RecognitionSegmentations.Current;
                // Cue splitting follows the current segmentation setting.
                var cues = BreezeWhisperClient.ToCues(ok.Segments, segmentation);
                // Empty output fails the item rather than writing an empty SRT.
                if (cues.Count == 0)
                {
                    Fail(item, usesBreezeWhisper ? LocText.L("BreezeWhisper 没有识别出任何语音（视频里可能没有人声），没有生成字幕。") : LocText.L("没有识别出任何语音（视频里可能没有人声），没有生成字幕。"));
                    return false;
                }

                // 识别期间同名字幕可能已经出现，出现了就用它，不覆盖。
                if (SiblingSrt(item.Path) is { } arrivedLate)
                {
                    // A sidecar that appeared while recognition ran is adopted, not overwritten.
                    AdoptSibling(item, arrivedLate);
                    return true;
                }

                string written;
                // The writer returns the path it actually used, which may differ from destination.
                try { written = SubtitleFileWriter.Write(destination, SrtParser.Serialize(cues)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Fail(item, LocText.L("字幕识别成功但写入失败：") + ex.Message);
                    return false;
                }

                // 同名文件被占着时写到了别的名字上：删掉这份，改用同名的那份。
                if (!string.Equals(written, destination, StringComparison.OrdinalIgnoreCase))
                {
                    // The stray copy is removed, and the same-named sidecar is used instead if it
                    // can be read.
                    try { File.Delete(written); } catch (Exception) { }
                    if (SiblingSrt(item.Path) is { } theirs)
                    {
                        AdoptSibling(item, theirs);
                        return true;
                    }
                    Fail(item, LocText.L("字幕识别成功但写入失败：视频旁边的同名字幕读不到。"));
                    return false;
                }

                Log($"recognize {item.Path}: {cues.Count} cues from {ok.Segments.Count} segments, segmentation={RecognitionSegmentations.Key(segmentation)}, model={ok.Model}, lang={ok.Language} -> {written}");
                // Both the probed and the chosen source point at the new file, so a later
                // ResolveSource sees it as the probed sibling.
                item.ProbedSiblingSrt = written;
                item.SiblingSrt = written;
                // The note depends on whether a language was detected and on which backend ran.
                item.RecognizedNote = (ok.Language is { Length: > 0 }, usesBreezeWhisper) switch
                {
                    (true, true) => LocText.Lf("字幕由 BreezeWhisper 识别生成（{0}），已存为视频旁边的「{1}」。", LocText.Of(() => TranscribeOptions.LanguageName(ok.Language!)), System.IO.Path.GetFileName(written)),
                    (true, false) => LocText.Lf("字幕在本机识别生成（{0}），已存为视频旁边的「{1}」。", LocText.Of(() => TranscribeOptions.LanguageName(ok.Language!)), System.IO.Path.GetFileName(written)),
                    (false, true) => LocText.Lf("字幕由 BreezeWhisper 识别生成，已存为视频旁边的「{0}」。", System.IO.Path.GetFileName(written)),
                    (false, false) => LocText.Lf("字幕在本机识别生成，已存为视频旁边的「{0}」。", System.IO.Path.GetFileName(written)),
                };
                // runRecognized is only changed from the prepare loop, which handles one item at a
                // time, so no Interlocked call is needed.
                runRecognized++;
                return true;
        }
        // Reached only for outcome types that the switch does not handle.
        return false;
    }

    /// <summary>采用已经在视频旁边的同名字幕。</summary>
    private void AdoptSibling(BatchItem item, string existing)
    {
        // Setting both fields keeps the sibling through a later source re-pick.
        item.ProbedSiblingSrt = existing;
        item.SiblingSrt = existing;
        item.RecognizedNote = RecognitionUsesBreezeWhisper
            ? LocText.Lf("视频旁边已有「{0}」，直接采用，没有用 BreezeWhisper 识别。", System.IO.Path.GetFileName(existing))
            : LocText.Lf("视频旁边已有「{0}」，直接采用，没有重新识别。", System.IO.Path.GetFileName(existing));
        Log($"recognize {item.Path}: adopted existing {existing}");
    }

    /// <summary>批量处理认的视频后缀。</summary>
    public static IReadOnlySet<string> VideoExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "m4v", "mkv", "avi", "flv", "ts", "m2ts", "webm", "wmv", "mpg", "mpeg", "3gp"
    };

    /// <summary>
    /// Calls the callback synchronously on the reporting thread; unlike Progress&lt;T&gt;, it does
    /// not post to a captured context, so updates arrive in order.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
}
