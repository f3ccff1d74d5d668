using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvilia.Core.Convert;
using Galvilia.Core.Licensing;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Queue;
using Galvilia.Core.Presentation;

namespace Galvilia.Core.Watch;

// The watch folder as a three-subdirectory workspace:
//
//   工作文件夹/
//     ├─ 待处理/   ← the user drops media here（role = inbox）
//     ├─ 已处理/   ← originals move here after success（role = processed）
//     └─ 成品/     ← converted files land here（role = output，拖出窗口）
//
// The pipeline: debounce a burst of directory changes into one scan → seat new
// files in the stability tracker → when stable, check the "processed" ledger
// (path + size + modified time, and file-id when available) → probe → enqueue
// → on success mirror the relative path into the output directory and
// optionally move the original aside.
//
// The safety rules this enforces:
//
//   * Only files that have stopped changing get processed; nothing still being
//     written.
//   * The success ledger stops an already-converted file from being picked up
//     again; the failure ledger stops a broken file from retrying forever.
//     Both are kept in the saved configuration.
//   * A file that keeps changing is caught by the tracker's timeout — the watch
//     folder never waits forever.
//   * The output and processed directories are excluded from the scan, or
//     every conversion would trigger the next one.
//   * A source path already in flight is never re-enqueued, whichever pass
//     surfaces it first.
public sealed class WatchFolderManager : IDisposable
{
    // All mutable state below is guarded by `gate`. The loop task and the
    // dispatch tasks both take it briefly; no probing or conversion ever runs under it.
    private readonly object gate = new object();
    private readonly object saveGate = new object();
    private readonly WatchFolderServices services;
    private readonly WatchFolderStore? store;

    private WatchFolderConfig config;

    private readonly HashSet<string> processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> failedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> processedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> failedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // path-key → file-id-key (may be null) for outputs currently in flight.
    private readonly Dictionary<string, string?> inFlight = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> inFlightIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // The queue's ConvertRequest is a record, so value equality is structural:
    // two enqueues of the same preset/probe/output path compare equal even though
    // they are different instances. Keying by reference removes any doubt.
    private readonly Dictionary<ConvertRequest, JobRecord> records =
        new Dictionary<ConvertRequest, JobRecord>(ReferenceEqualityComparer.Instance);

    // Newest first, capped at 30 — the user's only visible trace of what watch did.
    private readonly List<WatchActivity> activity = new List<WatchActivity>();

    private bool isActive;
    private Func<string> statusProvider;
    private readonly SemaphoreSlim wake = new SemaphoreSlim(0, int.MaxValue);
    private string? inboxPath;
    private string? processedPath;
    private string? outputPath;
    private int pendingCount;
    private bool polling;
    private int generation;
    private CancellationTokenSource? loopCts;
    private DateTime? scanDue;
    private FileSystemWatcher? watcher;

    private WatchActivity? lastFailure;

    public WatchFolderManager(
        WatchFolderServices services,
        WatchFolderStore? store,
        WatchFolderConfig? initial = null)
    {
        this.services = services;
        this.store = store;
        config = initial ?? store?.Load() ?? new WatchFolderConfig();

        if (store?.LastError is { } initialError)
            Log("config " + initialError);

        foreach (var key in config.ProcessedKeys)
            processedKeys.Add(key);
        foreach (var key in config.FailedKeys)
            failedKeys.Add(key);
        foreach (var key in config.ProcessedIds)
            processedIds.Add(key);
        foreach (var key in config.FailedIds)
            failedIds.Add(key);

        var configured = config.IsConfigured;
        // The value is captured here so the closure doesn't read config later without the lock.
        statusProvider = () => configured ? Loc.L("自动处理已关闭") : Loc.L("未配置工作区");
    }

    public event Action? Changed;

    public WatchFolderConfig Config
    {
        get
        {
            lock (gate)
                return config;
        }
    }

    public bool IsActive
    {
        get
        {
            lock (gate)
                return isActive;
        }
    }

    public WatchState State
    {
        get
        {
            lock (gate)
            {
                if (isActive)
                    return WatchState.Active;
                if (!config.IsConfigured)
                    return WatchState.NotConfigured;

                return services.HasProAccess()
                    ? config.IsEnabled ? WatchState.Enabled : WatchState.Disabled
                    : WatchState.Blocked;
            }
        }
    }

    public bool IsBlockedByLicense
    {
        get { return !services.HasProAccess(); }
    }

    public string StatusMessage
    {
        get
        {
            // The provider is read under the lock but invoked outside it. Providers call Loc and
            // may read paths, and must not run while gate is held.
            Func<string> provider;
            lock (gate)
                provider = statusProvider;
            return provider();
        }
    }

    public int PendingCount
    {
        get
        {
            lock (gate)
                return pendingCount;
        }
    }

    public int InFlightCount
    {
        get
        {
            lock (gate)
                return inFlight.Count;
        }
    }

    public int FailedCount
    {
        get
        {
            lock (gate)
                return config.FailedKeys.Count;
        }
    }

    public int BusyCount
    {
        get
        {
            lock (gate)
                return pendingCount + inFlight.Count;
        }
    }

    public IReadOnlyList<WatchActivity> RecentActivity
    {
        get
        {
            lock (gate)
                return activity.ToArray();
        }
    }

    public WatchActivity? LastFailure
    {
        get
        {
            lock (gate)
                return lastFailure;
        }
    }

    public string? InboxPath
    {
        get
        {
            lock (gate)
                return inboxPath;
        }
    }

    public string? ProcessedPath
    {
        get
        {
            lock (gate)
                return processedPath;
        }
    }

    public string? OutputPath
    {
        get
        {
            lock (gate)
                return outputPath;
        }
    }

    // If the user has already configured and enabled a workspace on a previous
    // run, restart the pipeline so the watcher picks up where it left off.
    public void StartIfConfigured()
    {
        bool wantsStart;
        lock (gate)
        {
            wantsStart = config.IsEnabled && config.IsConfigured;

            if (!wantsStart)
            {
                var configured = config.IsConfigured;
                statusProvider = () => configured ? Loc.L("自动处理已关闭") : Loc.L("未配置工作区");
            }
        }

        if (!wantsStart)
        {
            // A configured but disabled workspace still has its folders resolved (without creating
            // them), so a missing folder is reported now. Broken then sets a specific message,
            // which this generic status replaces.
            if (Config.IsConfigured && !PrepareSubdirectories(create: false, out _))
            {
                lock (gate)
                    statusProvider = () => Loc.L("自动处理已关闭");
            }

            RaiseChanged();
            return;
        }

        Start();
    }

    public void SetEnabled(bool enabled)
    {
        // Config is an immutable record, so each change swaps in a new instance under the lock and
        // readers always see a consistent snapshot.
        lock (gate)
            config = config with { IsEnabled = enabled };

        Save();
        Log(FormattableString.Invariant($"enabled -> {enabled}"));
        PersistAndRestart();
    }

    public void UpdatePreset(WatchAction action)
    {
        lock (gate)
            config = config with { Preset = action.Normalized() };

        Save();
        Log("preset -> " + action.Normalized().Summary);
        PersistAndRestart();
    }

    public void SetMoveSourceAfterSuccess(bool enabled)
    {
        lock (gate)
            config = config with { MoveSourceAfterSuccess = enabled };

        Save();
        Log(FormattableString.Invariant($"moveSourceAfterSuccess -> {enabled}"));
        RaiseChanged();
    }

    // Returns null on success, otherwise the reason the folder can't be used —
    // the caller shows it. The three subdirectories
    // are created here if they're missing (first-time setup).
    public LocText? SetWorkspace(string path)
    {
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(path);
        }
        catch (Exception)
        {
            return LocText.L("这个路径无法使用，请换一个文件夹。");
        }

        if (!Directory.Exists(fullPath))
        {
            return LocText.Lf("找不到文件夹「{0}」。", fullPath);
        }

        // The old workspace's in-flight jobs and records are dropped, so a job finishing from it
        // is ignored by HandleJobFinished.
        Stop();

        lock (gate)
        {
            config = config with
            {
                WorkspacePath = fullPath,
                Inbox = new WatchSubdirectory(WatchRoles.DefaultName(WatchRole.Inbox)),
                Processed = new WatchSubdirectory(WatchRoles.DefaultName(WatchRole.Processed)),
                Output = new WatchSubdirectory(WatchRoles.DefaultName(WatchRole.Output)),
                ProcessedKeys = Array.Empty<string>(),
                FailedKeys = Array.Empty<string>(),
                ProcessedIds = Array.Empty<string>(),
                FailedIds = Array.Empty<string>()
            };
            processedKeys.Clear();
            failedKeys.Clear();
            processedIds.Clear();
            failedIds.Clear();
            lastFailure = null;
        }

        Save();
        Log("workspace -> " + fullPath);

        if (!PrepareSubdirectories(create: true, out var preparationReason))
        {
            if (!Config.IsEnabled)
                lock (gate)
                    statusProvider = () => Loc.L("自动处理已关闭");

            RaiseChanged();
            return preparationReason;
        }

        if (Config.IsEnabled)
        {
            Start();
        }
        else
        {
            lock (gate)
                statusProvider = () => Loc.L("自动处理已关闭");
            RaiseChanged();
        }

        return null;
    }

    public void ClearConfiguration()
    {
        Stop();

        lock (gate)
        {
            config = new WatchFolderConfig();
            processedKeys.Clear();
            failedKeys.Clear();
            processedIds.Clear();
            failedIds.Clear();
            lastFailure = null;
            statusProvider = () => Loc.L("未配置工作区");
        }

        Save();
        Log("configuration cleared");
        RaiseChanged();
    }

    // Clears the failure ledger so the next scan retries those files.
    public void RetryFailed()
    {
        lock (gate)
        {
            config = config with
            {
                FailedKeys = Array.Empty<string>(),
                FailedIds = Array.Empty<string>()
            };
            failedKeys.Clear();
            failedIds.Clear();
            lastFailure = null;
            AppendActivity("—", LocText.L("已清空失败记录，将重新尝试这些文件"), isFailure: false);
        }

        Save();
        Log("retry failed");
        RequestScan();
        RaiseChanged();
    }

    private void PersistAndRestart()
    {
        // Stopping the current run keeps its in-flight state, unlike Stop().
        StopScanning();

        if (Config.IsEnabled)
        {
            Start();
            return;
        }

        lock (gate)
            statusProvider = () => Loc.L("自动处理已关闭");

        RaiseChanged();
    }

    private void Start()
    {
        StopScanning();

        // Not enabled if the user doesn't have a license — also show why.
        if (!services.HasProAccess())
        {
            lock (gate)
            {
                isActive = false;
                statusProvider = () => LicenseText.WatchBlockedStatus;
            }
            Log("start blocked: no Pro access (not activated, trial over)");
            RaiseChanged();
            return;
        }
        // A run without three valid subdirectories would look active while doing
        // nothing, so the status makes the state honest.
        if (!Config.IsConfigured)
        {
            lock (gate)
                statusProvider = () => Loc.L("未配置工作区");
            RaiseChanged();
            return;
        }

        // create is true so a deleted subdirectory is recreated at start. On failure Broken has
        // already set the status.
        if (!PrepareSubdirectories(create: true, out _))
        {
            RaiseChanged();
            return;
        }

        int gen;
        CancellationTokenSource cts;
        lock (gate)
        {
            isActive = true;
            polling = false;
            // The loop captures this generation value. Every later lock checks it against the
            // field, so work belonging to an older run is dropped.
            gen = ++generation;
            loopCts = cts = new CancellationTokenSource();
            statusProvider = () => Loc.Lf("正在监控「{0}」（含子文件夹）", Path.GetFileName(inboxPath));
            // Setting this to now schedules an immediate first scan, so files already in the inbox
            // are found without waiting for a file-system event.
            scanDue = DateTime.UtcNow;
        }

        Log(FormattableString.Invariant($"start: inbox={InboxPath} output={OutputPath} processed={ProcessedPath}"));
        _ = Task.Run(() => LoopAsync(gen, cts.Token));
        RaiseChanged();
    }

    // Stops watching without forgetting the jobs already in flight.
    // Used when settings change and the run restarts.
    private void StopScanning()
    {
        FileSystemWatcher? disposer;
        lock (gate)
        {
            generation++;
            loopCts?.Cancel();
            loopCts = null;
            disposer = watcher;
            watcher = null;
            isActive = false;
            pendingCount = 0;
            scanDue = null;
        }

        DisposeWatcher(disposer);
    }

    // Deactivation: forget the three subdirectories too, so switching
    // workspaces re-resolves them from scratch.
    private void Stop()
    {
        StopScanning();
        lock (gate)
        {
            inFlight.Clear();
            inFlightIds.Clear();
            records.Clear();
            inboxPath = processedPath = outputPath = null;
        }
    }

    public void Dispose()
    {
        StopScanning();
    }

    // Resolves the three subdirectories: a subdirectory renamed inside the
    // workspace is followed to its new name; one that can't be found stops
    // the pipeline instead of guessing.
    //
    // With create=true a directory that is missing but whose name is free is
    // created — first-time setup, and on each start. During a live
    // run create is false, so a missing folder is not recreated by the scan.
    private bool PrepareSubdirectories(bool create, out LocText? reason)
    {
        reason = null;

        var cfg = Config;
        if (cfg.WorkspacePath is not { } workspace)
            return false;

        if (!Directory.Exists(workspace))
        {
            string ws = workspace;
            Broken(() => Loc.Lf("找不到工作区文件夹「{0}」（可能被移动、改名或删除），自动处理已暂停。请重新选择工作区。", ws));
            reason = LocText.Lf("找不到工作区文件夹「{0}」。", ws);
            return false;
        }

        var resolved = new Dictionary<WatchRole, string>();
        var changed = false;

        foreach (var role in WatchRoles.All)
        {
            var source = cfg[role];
            var resolution = WatchPathRules.ResolveSubdirectory(workspace, source);

            switch (resolution.Kind)
            {
                case WatchPathRules.ResolutionKind.Found:
                    var id = WatchPathRules.FileId(resolution.Path!);
                    // A changed file id is saved so a later rename of this folder can still be
                    // followed by id.
                    if (id is not null && id != source.FileId)
                    {
                        cfg = cfg.With(role, source with { FileId = id });
                        changed = true;
                    }
                    resolved[role] = resolution.Path!;
                    break;

                case WatchPathRules.ResolutionKind.Renamed:
                    cfg = cfg.With(role, source with { Name = resolution.NewName! });
                    changed = true;
                    resolved[role] = resolution.Path!;
                    lock (gate)
                        AppendActivity(
                            resolution.NewName!,
                            LocText.Lf("「{0}」已被改名为「{1}」，已自动跟随", source.Name, resolution.NewName!),
                            isFailure: false);
                    Log(FormattableString.Invariant($"{role} renamed {source.Name} -> {resolution.NewName}"));
                    break;

                case WatchPathRules.ResolutionKind.Absent:
                    string targetPath = Path.Combine(workspace, source.Name);
                    if (!create)
                    {
                        // Use the expected path unchanged (no file id yet).
                        resolved[role] = targetPath;
                        break;
                    }

                    try
                    {
                        Directory.CreateDirectory(targetPath);
                    }
                    catch (Exception ex)
                    {
                        Log("create " + targetPath + " failed: " + ex.Message);
                        string name = source.Name;
                        Broken(() => Loc.Lf("无法在工作区创建「{0}」文件夹，自动处理未启动。请检查写入权限，或换一个工作区。", name));
                        reason = LocText.Lf("无法在工作区创建「{0}」文件夹，请检查写入权限，或换一个工作区。", name);
                        // Renames and ids resolved so far are still saved before bailing out.
                        if (changed)
                            Commit(cfg);
                        return false;
                    }

                    cfg = cfg.With(role, source with { FileId = WatchPathRules.FileId(targetPath) });
                    changed = true;
                    resolved[role] = targetPath;
                    break;

                default:
                    string missing = source.Name;
                    Broken(() => Loc.Lf("找不到「{0}」文件夹，自动处理已暂停。请把它放回工作区根目录，或重新选择工作区。", missing));
                    reason = LocText.Lf("找不到「{0}」文件夹。", missing);
                    Log(FormattableString.Invariant($"{role} missing: {missing}"));
                    if (changed)
                        Commit(cfg);
                    return false;
            }
        }

        if (changed)
            Commit(cfg);

        lock (gate)
        {
            inboxPath = resolved[WatchRole.Inbox];
            processedPath = resolved[WatchRole.Processed];
            outputPath = resolved[WatchRole.Output];
        }
        return true;
    }

    private void Commit(WatchFolderConfig cfg)
    {
        lock (gate)
            config = config with { Inbox = cfg.Inbox, Processed = cfg.Processed, Output = cfg.Output };
        Save();
    }

    // Stops the run with a status the user can act on. Ledgers survive, so
    // fixing the folder and reselecting the workspace resumes without
    // re-processing anything already done.
    private void Broken(Func<string> message)
    {
        lock (gate)
            statusProvider = message;
        StopScanning();
        // StopScanning keeps the in-flight state, so queued jobs still finish and are recorded.
        Log("paused: " + message());
    }

    private async Task LoopAsync(int gen, CancellationToken ct)
    {
        var tracker = new StabilityTracker(
            requiredStableTicks: services.RequiredStableTicks,
            timeout: services.StabilityTimeout);

        var nextSample = DateTime.UtcNow + services.SampleInterval;
        var nextSafety = DateTime.UtcNow + services.SafetyRescanInterval;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                EnsureWatcher(gen);

                var now = DateTime.UtcNow;
                bool doScan;
                lock (gate)
                {
                    // Each Start bumps generation, so a loop left over from an earlier run exits
                    // here instead of scanning alongside the new one.
                    if (gen != generation)
                        return;

                    // A pending debounced scan fires at most once and is then cleared. The safety
                    // timer forces a scan regardless, and falls back to the polling interval when
                    // there is no watcher.
                    doScan = scanDue is { } due && now >= due;
                    if (doScan)
                        scanDue = null;

                    if (now >= nextSafety)
                    {
                        doScan = true;
                        nextSafety = now + (polling ? services.PollingInterval : services.SafetyRescanInterval);
                    }
                }

                if (doScan)
                    Scan(gen, tracker);

                if (DateTime.UtcNow >= nextSample)
                {
                    SampleStability(gen, tracker);
                    nextSample = DateTime.UtcNow + services.SampleInterval;
                }

                TimeSpan sleep;
                lock (gate)
                {
                    if (gen != generation)
                        return;

                    // The loop sleeps until the earliest of the three deadlines, clamped to 10
                    // ms–1 s. The upper bound means a cancelled generation or a missed wake is
                    // noticed within about a second.
                    var next = new[] { nextSample, nextSafety, scanDue ?? DateTime.MaxValue }.Min() - DateTime.UtcNow;
                    sleep = next < TimeSpan.FromMilliseconds(10) ? TimeSpan.FromMilliseconds(10)
                        : next > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1)
                        : next;
                }

                // RequestScan releases this semaphore so a new debounce deadline is seen without
                // waiting out the current sleep.
                await wake.WaitAsync(sleep, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // stop
        }
        catch (Exception ex)
        {
            Log("loop crashed: " + ex);
        }
    }

    // One watcher covers the whole workspace, so any change there schedules
    // a scan; the scan sorts out which inbox file is new.
    private void RequestScan()
    {
        // A burst (a big copy notifies per item, sometimes per fragment) becomes
        // one scan ScanDebounce after the first event. Later events never push
        // the wake-up further away — continuous churn must not starve the loop.
        lock (gate)
        {
            if (!isActive)
                return;
            // Only the first event of a burst sets the deadline; later events leave it alone.
            if (scanDue is null)
                scanDue = DateTime.UtcNow + services.ScanDebounce;
        }

        wake.Release();
    }

    // Creates the watcher if there isn't one. When it can't, the run doesn't
    // pause — it falls back to polling and the loop's periodic scan covers it.
    private void EnsureWatcher(int gen)
    {
        string? workspace;
        lock (gate)
        {
            if (gen != generation)
                return;

            if (!services.UseFileSystemWatcher)
            {
                polling = true;
                return;
            }

            if (watcher is { EnableRaisingEvents: true })
                return;

            workspace = config.WorkspacePath;
        }

        if (workspace is null)
            return;

        FileSystemWatcher? created = null;
        try
        {
            created = new FileSystemWatcher(workspace)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };

            created.Created += OnFileSystemEvent;
            created.Changed += OnFileSystemEvent;
            created.Deleted += OnFileSystemEvent;
            created.Renamed += OnFileSystemEvent;
            created.Error += (_, e) =>
            {
                Log("watcher error: " + e.GetException().Message);
                RequestScan();
            };

            created.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            DisposeWatcher(created);
            created = null;

            lock (gate)
            {
                if (!polling)
                    Log("FileSystemWatcher unavailable, polling: " + ex.Message);
                polling = true;
            }

            RaiseChanged();
            return;
        }

        FileSystemWatcher? superseded;
        bool switchedFromPolling = false;
        lock (gate)
        {
            // Start or Stop may have run while the watcher was being built outside the lock. In
            // that case the new watcher belongs to a stale run and is disposed instead of
            // installed.
            if (gen != generation)
            {
                superseded = created;
                created = null;
            }
            else
            {
                superseded = watcher;
                watcher = created;
                // The status only needs refreshing when the run moves from polling to events, so
                // this records whether that just happened.
                switchedFromPolling = polling && created is not null;
                polling = created is null;
            }
        }

        DisposeWatcher(superseded);

        if (switchedFromPolling)
            RaiseChanged();
    }

    private static void DisposeWatcher(FileSystemWatcher? w)
    {
        if (w is null)
            return;

        try
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        catch (Exception)
        {
            // dispose errors are non-fatal and never worth surfacing
        }
    }

    // A file that appears in the output or processed directory is one this app
    // just wrote or moved, and scanning for it would be wasted. Only paths
    // inside the workspace are compared.
    private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        string? outputName;
        string? processedName;
        string? workspace;
        lock (gate)
        {
            workspace = config.WorkspacePath;
            outputName = outputPath is null ? null : Path.GetFileName(outputPath);
            processedName = processedPath is null ? null : Path.GetFileName(processedPath);
        }

        if (workspace is not null
            && WatchPathRules.CanonicalComponents(e.FullPath) is { } fullComponents
            && WatchPathRules.CanonicalComponents(workspace) is { } workspaceComponents
            && fullComponents.Length > workspaceComponents.Length + 1
            && WatchPathRules.IsContainedOrEqual(fullComponents, workspaceComponents))
        {
            // The first component below the workspace is a direct child of the
            // workspace — where the output and processed directories live.
            var directChild = fullComponents[workspaceComponents.Length];
            if (string.Equals(directChild, outputName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(directChild, processedName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        RequestScan();
    }

    private void Scan(int gen, StabilityTracker tracker)
    {
        // create is false here, so a subdirectory deleted mid-run pauses the pipeline through
        // Broken instead of being silently recreated.
        if (!PrepareSubdirectories(create: false, out _) || InboxPath is null)
        {
            RaiseChanged();
            return;
        }

        string inbox;
        string[][] excludedDirs;
        lock (gate)
        {
            if (gen != generation || !isActive)
                return;

            inbox = inboxPath!;
            // If the processed or output directory lies under the inbox, listing
            // the inbox would otherwise feed their files straight back into the
            // next pass.
            excludedDirs = new[] { processedPath, outputPath }
                .Select(p => p is null ? null : WatchPathRules.CanonicalComponents(p))
                .OfType<string[]>()
                .ToArray();
        }

        // Enumerate outside the lock: directories can be large, and the probe
        // dispatcher needs the same lock to release completed jobs.
        var found = new List<(string Path, long Size, DateTime Modified)>();
        Enumerate(new DirectoryInfo(inbox), excludedDirs, found);

        var now = services.Now();
        int newlySeen = 0;
        bool ledgerChanged = false;

        foreach (var item in found)
        {
            var pathKey = PathKey(item.Path, item.Size, item.Modified);

            lock (gate)
            {
                if (gen != generation)
                    return;

                // These ledger checks are cheap and made before touching the tracker. Each lock is
                // held only per item, so the dispatcher can release jobs between checks.
                if (processedKeys.Contains(pathKey) || failedKeys.Contains(pathKey) || inFlight.ContainsKey(pathKey))
                {
                    continue;
                }
            }

            if (tracker.Contains(item.Path))
            {
                continue;
            }

            // The same file can be at a new path (moved in after a failure or a
            // success elsewhere), so the file-id ledger gets its say before the
            // file earns another conversion.
            var idKey = IdKey(item.Path, item.Size, item.Modified);
            lock (gate)
            {
                if (idKey is not null)
                {
                    if (processedIds.Contains(idKey))
                    {
                        // Recording the new path key lets later scans skip this file at the
                        // cheaper path check. The id is already in the ledger, so only the path is
                        // added.
                        MarkProcessedLocked(pathKey, idKey: null);
                        ledgerChanged = true;
                        continue;
                    }
                    // An id that failed or is in flight under another path is skipped without
                    // being recorded, so clearing the failure ledger is enough to retry it.
                    if (failedIds.Contains(idKey) || inFlightIds.Contains(idKey))
                    {
                        continue;
                    }
                }
            }

            tracker.Add(item.Path, item.Size, item.Modified, now);
            newlySeen++;
        }

        lock (gate)
        {
            if (gen == generation)
                pendingCount = tracker.Count;
        }

        if (newlySeen > 0)
        {
            Log(FormattableString.Invariant($"scan: {newlySeen} new file(s) waiting for writes to finish"));
            RaiseChanged();
        }

        if (ledgerChanged)
            Save();
    }

    // An error on a single entry skips it for this pass only; the next scan
    // looks at it again.
    private void Enumerate(DirectoryInfo dir, string[][] excluded, List<(string Path, long Size, DateTime Modified)> found)
    {
        List<FileSystemInfo> entries;
        try
        {
            entries = dir.EnumerateFileSystemInfos().ToList();
        }
        catch (Exception ex)
        {
            Log("scan: cannot list " + dir.FullName + ": " + ex.Message);
            return;
        }

        foreach (var entry in entries)
        {
            try
            {
                if (entry.Name.StartsWith(".", StringComparison.Ordinal)
                    || entry.Attributes.HasFlag(FileAttributes.Hidden)
                    || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // symlinks and hidden entries are never candidates, and
                    // following a reparse point could walk out of the folder
                    continue;
                }

                if (entry is DirectoryInfo subDir)
                {
                    // Excluded directories (processed, output) are never
                    // descended into, so a conversion already written there
                    // is never re-enqueued.
                    var components = WatchPathRules.CanonicalComponents(subDir.FullName);
                    if (components is not null
                        && excluded.Any(prefix => WatchPathRules.IsContainedOrEqual(components, prefix)))
                    {
                        continue;
                    }

                    Enumerate(subDir, excluded, found);
                    continue;
                }

                if (entry is not FileInfo file)
                    continue;

                // Files whose extension isn't in services.ReadableExtensions are never tracked.
                if (!WatchPathRules.IsCandidateFile(file.FullName, services.ReadableExtensions))
                    continue;

                // A zero length may be a stale cached value from enumeration, so it is re-read
                // once before the file is treated as still being created.
                if (file.Length == 0)
                    file.Refresh();
                if (file.Length == 0)
                    continue; // still being created

                found.Add((file.FullName, file.Length, file.LastWriteTimeUtc));
            }
            catch (Exception)
            {
                // gone between enumeration and stat — next pass will see it properly
            }
        }
    }

    private void SampleStability(int gen, StabilityTracker tracker)
    {
        if (tracker.Count == 0)
            return;

        var result = tracker.Tick(Sample, services.Now());

        foreach (var path in result.TimedOut)
        {
            lock (gate)
                AppendActivity(Path.GetFileName(path), LocText.L("文件持续在写入超过 30 分钟，已放弃自动处理"), isFailure: true);
            Log("stability timeout: " + path);
        }

        lock (gate)
        {
            if (gen == generation)
                pendingCount = tracker.Count;
        }

        foreach (var item in result.Ready)
            Dispatch(gen, item.Path, item.Size, item.Modified);

        // Vanished files change the pending count, so they also refresh the UI even when nothing
        // was dispatched.
        if (result.Ready.Count > 0 || result.TimedOut.Count > 0 || result.Vanished.Count > 0)
            RaiseChanged();
    }

    private static FileSample? Sample(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
                return null;

            return new FileSample(fileInfo.Length, fileInfo.LastWriteTimeUtc, WatchPathRules.IsLockedByWriter(path));
        }
        catch (Exception)
        {
            // vanished between the scan and the sample — a missing sample
            // affects that file only, never the loop
            return null;
        }
    }

    private void Dispatch(int gen, string path, long size, DateTime modified)
    {
        var pathKey = PathKey(path, size, modified);
        var idKey = IdKey(path, size, modified);

        lock (gate)
        {
            if (gen != generation)
                return;

            // A second stable report for a path already dispatched is ignored. This check and the
            // reservation below happen under one lock, so two passes can't both pass it.
            if (inFlight.ContainsKey(pathKey))
                return;

            // Reserve the same file-id while the conversion is in flight, so a
            // rename/move of the same file that shows up in another pass can't
            // start a second conversion of the same original.
            inFlight[pathKey] = idKey;
            if (idKey is not null)
                inFlightIds.Add(idKey);
        }

        Log("stable, dispatching: " + path);

        // Enqueue touches disk (workspace directories, the probe) — keep that
        // off the loop's sample cadence.
        _ = Task.Run(() => EnqueueAsync(path, pathKey, idKey));
    }

    private async Task EnqueueAsync(string source, string pathKey, string? idKey)
    {
        var fileName = Path.GetFileName(source);

        MediaInfo info;
        try
        {
            info = await services.Probe(source, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var reason = ex is MediaProbeException probeError ? probeError.Reason : ex.Message;
            FinishWithoutJob(pathKey, idKey, fileName, LocText.Lf("读取媒体信息失败：{0}", reason));
            return;
        }

        WatchAction action;
        string? workspace;
        string? inbox;
        string? output;
        lock (gate)
        {
            action = config.Preset;
            workspace = config.WorkspacePath;
            inbox = inboxPath;
            output = outputPath;
        }

        // The workspace was stopped or cleared while probing. The reservation is released without
        // a failure mark, so the file is offered again later.
        if (workspace is null || inbox is null || output is null)
        {
            Release(pathKey, idKey);
            return;
        }

        var preset = action.ToPreset(services.FastStart());

        if (Precheck(info, preset) is { } blocked)
        {
            // The message is re-evaluated lazily through LocText so it follows the current UI
            // language. Precheck returns a localized string at call time.
            FinishWithoutJob(pathKey, idKey, fileName, LocText.Of(() => Precheck(info, preset) ?? ""));
            return;
        }

        if (WatchPathRules.RelativeDirectoryComponents(source, inbox) is null)
        {
            AddActivity(fileName, LocText.Lf("输出放在「{0}」根目录", Path.GetFileName(output)));
        }
        var outputDir = WatchPathRules.MirroredDirectory(source, inbox, output);
        // This guards against a mirrored output folder that resolves inside the inbox, whose files
        // the next scan would then treat as new input.
        if (WatchPathRules.IsContainedOrEqual(outputDir, inbox))
        {
            FinishWithoutJob(pathKey, idKey, fileName, LocText.L("输出路径落在「待处理」里面，已拒绝执行"));
            return;
        }

        try
        {
            Directory.CreateDirectory(outputDir);
        }
        catch (Exception ex)
        {
            Log("create output dir " + outputDir + " failed: " + ex.Message);
            FinishWithoutJob(pathKey, idKey, fileName, LocText.Lf("无法在「{0}」里创建文件夹（可能是没有写权限）", Path.GetFileName(output)));
            return;
        }

        var request = new ConvertRequest(info, preset, outputDir)
        {
            OutputBaseName = Path.GetFileNameWithoutExtension(source) + action.Normalized().FilenameSuffix
        };
        var displayName = LocText.Of(() => Loc.L("自动处理 · ") + QueueText.OperationLabel(request));

        lock (gate)
        {
            // The record must be in place before Enqueue, because the queue may call
            // HandleJobFinished before Enqueue returns.
            records[request] = new JobRecord(source, pathKey, idKey, workspace, inbox);
        }

        bool accepted;
        try
        {
            accepted = services.Enqueue(request, displayName);
        }
        catch (Exception ex)
        {
            Log("enqueue threw: " + ex);
            accepted = false;
        }

        if (!accepted)
        {
            lock (gate)
            {
                records.Remove(request);
            }

            Release(pathKey, idKey);
            // Not ours to give up on — the queue isn't ready right now, and the
            // next scan will offer the file again once it is.
            Log("enqueue refused (not ready), will retry on a later scan: " + source);
            // The reservation is released without a failure mark, so the file isn't blocked from
            // being offered again.
            return;
        }

        var actionSummary = LocText.Of(() => action.Normalized().Summary);
        var rel = Path.GetRelativePath(output, outputDir);
        // When the output sits directly in the output root, GetRelativePath returns ".", which is
        // shown as no prefix.
        var relPath = rel == "." ? "" : rel + "\\";
        AddActivity(fileName, LocText.Lf("已加入队列：{0} → {1}{2}.{3}", actionSummary, relPath, request.OutputBaseName, preset.OutputExtensionFor(info)));
        Log("enqueued " + source + " -> " + outputDir);
    }

    private static string? Precheck(MediaInfo info, ConvertPreset preset)
    {
        if (preset.Mode == ConvertMode.Remux)
        {
            var plan = RemuxPlanner.Plan(info, preset.RemuxContainer, preset.RemuxAudioPolicy);
            return plan.IsCompatible ? null : plan.BlockedReason ?? Loc.L("与目标封装不兼容，已跳过");
        }

        if (!info.HasVideo)
            return Loc.L("这个文件没有视频画面，自动压缩只处理视频");

        var estimate = CompressionEstimator.ForPreset(preset, info.FileSize, info.DurationSeconds, info.Height);
        return estimate.BlockedReason;
    }

    private void Release(string pathKey, string? idKey)
    {
        lock (gate)
        {
            inFlight.Remove(pathKey);
            if (idKey is not null)
                inFlightIds.Remove(idKey);
        }

        RaiseChanged();
    }

    // The path was given up on before it ever became a job — remember that, so
    // it isn't offered again every scan.
    private void FinishWithoutJob(string pathKey, string? idKey, string fileName, LocText message)
    {
        lock (gate)
        {
            inFlight.Remove(pathKey);
            if (idKey is not null)
                inFlightIds.Remove(idKey);

            MarkFailedLocked(pathKey, idKey);
            RecordFailureLocked(fileName, message);
        }

        Log($"failed before queue: {fileName}: {message}");
        Save();
        RaiseChanged();
    }

    // Called by the queue when a Watch job reaches a terminal or paused state.
    // Failed and cancelled jobs are marked failed; a paused job is left alone
    // because the queue may resume it.
    public void HandleJobFinished(
        ConvertRequest request,
        QueueJobState state,
        string? outputPath,
        LocText? failureMessage)
    {
        JobRecord? record;
        bool shouldMove = false;
        lock (gate)
        {
            // Requests are looked up by reference, so a request this manager didn't create returns
            // here untouched. That includes any request from before Stop() cleared the records.
            if (!records.TryGetValue(request, out record))
                return;

            // A paused job keeps its record and stays in flight, so a rescan during the pause does
            // not enqueue its source again.
            if (state is not (QueueJobState.Succeeded or QueueJobState.Failed or QueueJobState.Cancelled))
                return; // paused: the queue may resume it, keep watching

            inFlight.Remove(record.PathKey);
            if (record.IdKey is not null)
                inFlightIds.Remove(record.IdKey);

            record.Finished = true;

            switch (state)
            {
                case QueueJobState.Succeeded:
                    records.Remove(request);
                    // The single '|' is deliberate: both Remove calls must run, so a success
                    // clears the failure entry under the path key and under the id key, not just
                    // the first one found.
                    if (failedKeys.Remove(record.PathKey) | (record.IdKey is not null && failedIds.Remove(record.IdKey)))
                    {
                        // FailedKeys is filtered rather than rebuilt from failedKeys so the saved
                        // list keeps its oldest-first order. Trim relies on that order to evict
                        // the oldest entries.
                        config = config with
                        {
                            FailedKeys = config.FailedKeys.Where(k => !k.Equals(record.PathKey, StringComparison.OrdinalIgnoreCase)).ToArray(),
                            FailedIds = failedIds.ToArray()
                        };
                    }
                    MarkProcessedLocked(record.PathKey, record.IdKey);
                    shouldMove = config.MoveSourceAfterSuccess;
                    break;

                case QueueJobState.Failed:
                case QueueJobState.Cancelled:
                    MarkFailedLocked(record.PathKey, record.IdKey);
                    string fileName = Path.GetFileName(record.SourcePath);
                    var description = state == QueueJobState.Cancelled
                        ? LocText.L("已取消，不会自动重试")
                        : failureMessage ?? LocText.L("转换失败");
                    RecordFailureLocked(fileName, description);
                    TrimRecordsLocked();
                    break;
            }
        }

        Log($"job finished {state}: {record.SourcePath}");
        Save();
        RaiseChanged();

        // Here outputPath is the parameter (the finished output file), not the field. The move is
        // skipped when the queue reports no output.
        if (shouldMove && outputPath is not null)
        {
            // Off the callback thread: moving a large file needn't hold up the queue.
            _ = Task.Run(() => MoveSourceToProcessed(record, outputPath));
        }
    }

    private void TrimRecordsLocked()
    {
        if (records.Count <= 500)
            return;

        // Only finished records are evicted, so a job still in the queue never loses its record.
        // Otherwise its completion would be ignored by HandleJobFinished.
        foreach (var stale in records.Where(kv => kv.Value.Finished).Take(records.Count - 500).Select(kv => kv.Key).ToList())
            records.Remove(stale);
    }

    // The source leaves the inbox only once a non-empty output exists, and its
    // subfolder layout inside the inbox is mirrored under the processed directory.
    private void MoveSourceToProcessed(JobRecord record, string output)
    {
        var fileName = Path.GetFileName(record.SourcePath);

        try
        {
            var outputFile = new FileInfo(output);
            if (!outputFile.Exists || outputFile.Length == 0)
            {
                AddActivity(fileName, LocText.L("输出文件不存在或为空，已保留原始文件不移动"), isFailure: true);
                return;
            }
        }
        catch (Exception)
        {
            AddActivity(fileName, LocText.L("读不到输出文件，已保留原始文件不移动"), isFailure: true);
            return;
        }

        string? processedDir;
        string? workspace;
        lock (gate)
        {
            processedDir = processedPath;
            workspace = config.WorkspacePath;
        }

        // Record.Workspace was captured at enqueue time. A job finishing after the user switched
        // workspaces leaves its source where it is.
        if (workspace is null || !string.Equals(workspace, record.Workspace, StringComparison.OrdinalIgnoreCase))
        {
            AddActivity(fileName, LocText.L("工作区已更换，原始文件保留原地"));
            return;
        }

        if (processedDir is null || !Directory.Exists(processedDir))
        {
            AddActivity(fileName, LocText.L("找不到「已处理」文件夹，原始文件保留原地"), isFailure: true);
            return;
        }

        // inbox/sub/a.mp4 → processed/sub/a.mp4
        var relativeDir = WatchPathRules.RelativeDirectoryComponents(record.SourcePath, record.InboxPath!);
        var moveDir = processedDir;
        if (relativeDir is not null)
            moveDir = relativeDir.Aggregate(processedDir, Path.Combine);
        else
            AddActivity(fileName, LocText.Lf("原始文件移到「{0}」根目录", Path.GetFileName(processedDir)));

        // The destination must not be the source's own directory, or the move
        // does nothing and a rescan can pick the file up again.
        var sourceDir = Path.GetDirectoryName(record.SourcePath) ?? "";
        // The two containment checks together mean the directories are equal.
        if (WatchPathRules.IsContainedOrEqual(moveDir, sourceDir)
            && WatchPathRules.IsContainedOrEqual(sourceDir, moveDir))
        {
            AddActivity(fileName, LocText.L("移动目标与源目录相同，已拒绝移动"), isFailure: true);
            return;
        }

        if (!File.Exists(record.SourcePath))
        {
            AddActivity(fileName, LocText.L("原始文件已不在原处，没有移动"));
            return;
        }

        try
        {
            Directory.CreateDirectory(moveDir);
        }
        catch (Exception ex)
        {
            Log("create " + moveDir + " failed: " + ex.Message);
            AddActivity(fileName, LocText.Lf("无法在「{0}」创建子文件夹，原始文件保留原地", Path.GetFileName(processedDir)), isFailure: true);
            return;
        }

        var destination = WatchPathRules.MoveIntoDirectory(record.SourcePath, moveDir, Log);
        if (destination is null)
        {
            AddActivity(fileName, LocText.Lf("移动原始文件失败，文件保留在「{0}」原地", Path.GetFileName(record.InboxPath!)), isFailure: true);
            return;
        }

        Log("moved source " + record.SourcePath + " -> " + destination);
        AddActivity(
            fileName,
            LocText.Lf("原始文件已移到「{0}\\{1}」", Path.GetFileName(processedDir), Path.GetRelativePath(processedDir!, destination))
        );
    }

    // Size + mtime in the key: a file rewritten since it was processed gets
    // another chance. The modified time is whole Unix seconds in UTC, so the
    // key doesn't depend on the time zone.
    private static string PathKey(string path, long size, DateTime modifiedUtc)
    {
        // The key is the full path, the byte size and the last-write time truncated to whole Unix
        // seconds, joined by '|'. A rewrite that keeps the same size within the same second gives
        // the same key, so that file is still treated as seen.
        return FormattableString.Invariant($"{path}|{size}|{((DateTimeOffset)DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc)).ToUnixTimeSeconds()}");
    }

    private static string? IdKey(string path, long size, DateTime modifiedUtc)
    {
        if (!WatchPathRules.HasStableFileIds(path) || WatchPathRules.FileId(path) is not { } id)
            return null;

        // This differs from PathKey only in carrying the file id instead of the path, so the same
        // content moved to a new path within the inbox maps to the same key. It is null when the
        // volume's ids aren't stable or the id can't be read, and every id check is then skipped.
        return FormattableString.Invariant($"id:{id}|{size}|{((DateTimeOffset)DateTime.SpecifyKind(modifiedUtc, DateTimeKind.Utc)).ToUnixTimeSeconds()}");
    }

    private void MarkProcessedLocked(string pathKey, string? idKey)
    {
        if (processedKeys.Add(pathKey))
        {
            config = config with
            {
                ProcessedKeys = Trim(config.ProcessedKeys.Concat(new[] { pathKey }).ToList(), WatchFolderConfig.ProcessedKeyLimit, processedKeys)
            };
        }

        if (idKey is not null && processedIds.Add(idKey))
        {
            config = config with
            {
                ProcessedIds = Trim(config.ProcessedIds.Concat(new[] { idKey }).ToList(), WatchFolderConfig.ProcessedKeyLimit, processedIds)
            };
        }
    }

    private void MarkFailedLocked(string pathKey, string? idKey)
    {
        if (failedKeys.Add(pathKey))
        {
            config = config with
            {
                FailedKeys = Trim(config.FailedKeys.Concat(new[] { pathKey }).ToList(), WatchFolderConfig.FailedKeyLimit, failedKeys)
            };
        }

        if (idKey is not null && failedIds.Add(idKey))
        {
            config = config with
            {
                FailedIds = Trim(config.FailedIds.Concat(new[] { idKey }).ToList(), WatchFolderConfig.FailedKeyLimit, failedIds)
            };
        }
    }

    // Keeps only the newest keys and drops the evicted ones from the
    // in-memory mirror.
    private static List<string> Trim(List<string> keys, int limit, HashSet<string> mirror)
    {
        if (keys.Count <= limit)
            return keys;

        // Example: with limit 4000 and 4003 keys, overflow is 3. The three oldest keys are dropped
        // from both the saved list and the in-memory set, so those files can be picked up again.
        var overflow = keys.Count - limit;
        foreach (var removed in keys.Take(overflow))
            mirror.Remove(removed);

        return keys.Skip(overflow).ToList();
    }

    private void RecordFailureLocked(string fileName, LocText message)
    {
        AppendActivity(fileName, message, isFailure: true);
        // AppendActivity inserts at index 0, so the entry just added is the newest one.
        lastFailure = activity[0];
    }

    public static string? FailureSummary(int failedCount, WatchActivity? lastFailure)
    {
        if (failedCount <= 0)
            return null;

        var history = Loc.Lf("有 {0} 个文件处理失败，已跳过不再重试", failedCount);

        return lastFailure is not null
            ? history + Loc.Lf(" · 最近：{0} —— {1}", lastFailure.FileName, lastFailure.Message)
            : history;
    }

    private void AddActivity(string fileName, LocText message, bool isFailure = false)
    {
        lock (gate)
            AppendActivity(fileName, message, isFailure);
        RaiseChanged();
    }

    private void AppendActivity(string fileName, LocText message, bool isFailure)
    {
        activity.Insert(0, new WatchActivity(fileName, message, isFailure, DateTime.Now));
        if (activity.Count > 30)
            activity.RemoveRange(30, activity.Count - 30);
    }

    private void Save()
    {
        if (store is null)
            return;

        WatchFolderConfig snapshot;
        lock (gate)
            snapshot = config;

        // Snapshots are taken under gate but written under saveGate, so a slow disk write never
        // blocks the pipeline. Concurrent saves are serialized, though the snapshot a save writes
        // may not be the newest.
        lock (saveGate)
        {
            store.Save(snapshot);
            if (store.LastError is { } error)
                Log("config " + error);
        }
    }

    private void Log(string message)
    {
        services.Log?.Invoke(message);
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log("Changed handler threw: " + ex.Message);
        }
    }

    private sealed record JobRecord(
        string SourcePath,
        string PathKey,
        string? IdKey,
        string Workspace,
        string InboxPath)
    {
        public bool Finished { get; set; }
    }
}
