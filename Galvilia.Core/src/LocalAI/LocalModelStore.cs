using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// The single place where the local models are kept, one per
/// <see cref="LocalModelId"/>. Each model is handled separately. The store
/// knows three things about each one: whether it is on disk, whether it is
/// being fetched at this moment, and, when a fetch fails, what went wrong.
///
/// The failure is kept here rather than in a view. A download is large and
/// takes a long time, and whether it worked is what the person opens
/// settings to find out. An error that is not kept is lost.
///
/// A <see cref="LocalModelDownloadException"/> is turned into a message the
/// interface can display.
/// </summary>
public sealed class LocalModelStore
{
    /// <summary>
    /// What the interface wants to know about a given model, all at once: the
    /// state, the numbers (meaningful while Downloading), and the failure
    /// text (meaningful while Failed).
    ///
    /// Readiness (`IsReady`) is provided separately and is not part of this.
    /// </summary>
    public readonly record struct Status(State State, LocalDownloadProgress.Snapshot Progress, string Error);

    public enum State { NotDownloaded, Downloading, Downloaded, Failed }

    public static LocalModelStore Shared { get; } = new();

    /// <summary>
    /// Creates the downloader used for each fetch.
    /// </summary>
    public Func<LocalModelDownloader> DownloaderFactory { get; set; } = () => new LocalModelDownloader(null, null);

    /// <summary>
    /// Stops the engine before a model is removed, so that nothing still
    /// holds the model's files. The default does nothing; the app supplies
    /// the real release path.
    /// </summary>
    public Func<LocalModelId, Task<bool>> ReleaseEngine { get; set; } = _ => Task.FromResult(true);

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Keeps the machine awake for the duration of a download. The app
    /// supplies the real thing; when unset, nothing is done.
    /// </summary>
    public Func<IDisposable>? KeepAwake { get; set; }

    /// <summary>The one thing that changed — this model's state, a progress tick, or its error.</summary>
    public event Action<LocalModelId>? Changed;

    private readonly object gate = new();
    // Keyed by model: transcription and dictation are different downloads,
    // and a download of one never stops, and never shows as, a download of
    // the other.
    private readonly Dictionary<LocalModelId, (Task<bool> Task, CancellationTokenSource Cancel, LocalDownloadProgress
        Progress)> running =
            new();

    // Per-model as well: one model's failed download does not hide another
    // model's state.
    private readonly Dictionary<LocalModelId, string> errors = new();

    /// <summary>
    /// What the interface shows, for one model and at this moment.
    /// Failed is checked before not-downloaded: saying why the last attempt
    /// failed is more useful than a bare invitation to fetch the model.
    /// Keyed by <paramref name="id"/>: whether this model's download
    /// failed is one fact about that model, not about models in general.
    /// </summary>
    public Status GetStatus(LocalModelId id)
    {
        lock (gate)
        {
            if (running.TryGetValue(id, out var run))
                return new Status(State.Downloading, run.Progress.Current, null);
            // The disk is checked before errors. A model that ended up complete shows as
            // Downloaded even if an older failure message is still stored.
            if (LocalModels.IsDownloaded(id))
                return new Status(State.Downloaded, new LocalDownloadProgress.Snapshot(), null);
            return errors.TryGetValue(id, out var error)
                ? new Status(State.Failed, new LocalDownloadProgress.Snapshot(), error)
                : new Status(State.NotDownloaded, new LocalDownloadProgress.Snapshot(), null);
        }
    }

    public bool IsReady(LocalModelId id) => LocalModels.IsDownloaded(id);

    public bool IsDownloading(LocalModelId id)
    {
        lock (gate) return running.ContainsKey(id);
    }

    /// <summary>
    /// Starts the fetch if nothing for this model is already running, and
    /// returns the task that finishes either way — so a second call, or a
    /// caller racing the interface's own, joins the download already in
    /// progress rather than starting a second into the same file.
    /// </summary>
    public Task<bool> DownloadAsync(LocalModelId id)
    {
        Task<bool> task;
        lock (gate)
        {
            // A caller that joins an existing run gets a continuation, not the run's own task, and
            // it re-checks the disk. So it reports true only when the shared download both
            // succeeded and left every file in place. t.Result never throws here, because RunAsync
            // catches every exception itself.
            if (running.TryGetValue(id, out var existing))
                return existing.Task.ContinueWith(t => t.Result && LocalModels.IsDownloaded(id),
                    TaskScheduler.Default);
            // Already on disk — nothing to fetch, and nothing to tell anyone.
            if (LocalModels.IsDownloaded(id)) return Task.FromResult(true);

            // A fresh attempt drops the previous failure. Once this run ends, GetStatus then
            // reports the new outcome, not the old one.
            errors.Remove(id);
            var progress = new LocalDownloadProgress();
            var cancel = new CancellationTokenSource();
            // Task.Run keeps the caller from running the start of the download while the lock is
            // held. The entry is stored before the lock is released, so a concurrent call for the
            // same id always finds it and joins.
            task = Task.Run(() => RunAsync(id, progress, cancel.Token));
            running[id] = (task, cancel, progress);
        }
        // This is raised outside the lock so that handlers can call back into GetStatus without
        // contending with, or re-entering, the gate.
        Changed?.Invoke(id);
        return task;
    }

    private async Task<bool> RunAsync(LocalModelId id, LocalDownloadProgress progress, CancellationToken ct)
    {
        var ok = false;
        // The wake lock and the progress ticker are both disposed when the method exits, on
        // success, cancellation or failure alike. After the last run ends, nothing keeps the
        // machine awake.
        using var awake = KeepAwake?.Invoke();
        // Reports progress while the download runs; stopped when it ends.
        using var ticker = new Timer(_ => Changed?.Invoke(id), null, TimeSpan.FromMilliseconds(250),
            TimeSpan.FromMilliseconds(250));
        try
        {
            Log?.Invoke(
                $"model {LocalModels.Key(id)}: download start ({LocalModels.RemainingBytes(id)} bytes to fetch, {LocalModels.BytesOnDisk(id)} already on disk)");
            await DownloaderFactory().DownloadAsync(id, progress, ct).ConfigureAwait(false);
            Log?.Invoke($"model {LocalModels.Key(id)}: download finished");
            ok = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Not an error — the person cancelled:
            // leave whatever arrived before in place.
            Log?.Invoke($"model {LocalModels.Key(id)}: download cancelled");
        }
        catch (Exception error)
        {
            // Only a LocalModelDownloadException carries text meant for the person. Any other
            // exception gets the fixed localized retry message, and its full detail goes only to
            // the log.
            var message = error is LocalModelDownloadException downloadError
                ? downloadError.Issue.Message
                : Galvilia.Core.Localization.Loc.L("下载没能完成，请点「重试」。");
            Log?.Invoke($"model {LocalModels.Key(id)}: download failed: {error}");
            lock (gate) errors[id] = message;
        }
        finally
        {
            // The entry is removed in finally, before the last Changed. A listener that asks
            // GetStatus on that final notice never sees Downloading, and a later DownloadAsync can
            // start a fresh run. Removal and disposal happen together, so the token source is
            // disposed exactly once, by the run that owned it.
            lock (gate) if (running.Remove(id, out var finished)) finished.Cancel.Dispose();
            Changed?.Invoke(id);
        }

        // Success also requires the files to be on disk after the downloader returns. A fetch that
        // ends without error but leaves a file missing therefore reports false, with no error
        // message stored.
        return ok && LocalModels.IsDownloaded(id);
    }

    /// <summary>Stops the fetch; the model is left exactly as far as it had got.</summary>
    public void CancelDownload(LocalModelId id)
    {
        lock (gate)
        {
            if (running.TryGetValue(id, out var run))
                run.Cancel.Cancel();
        }
    }

    /// <summary>
    /// Clears a failure message so the UI stops showing it — called the
    /// moment the person acts again (pressing 下载 again, or 删除), rather
    /// than leaving the old banner up under a fresh attempt's progress.
    /// </summary>
    public void ClearError(LocalModelId id)
    {
        bool removed;
        lock (gate) removed = errors.Remove(id);
        if (removed) Changed?.Invoke(id);
    }

    /// <summary>
    /// Deletes one model's own files, finished and partial. A file that
    /// cannot be deleted is logged and the exception is rethrown to the
    /// caller.
    /// </summary>
    /// <returns>Whether the model was deleted.</returns>
    public async Task<bool> DeleteAsync(LocalModelId id)
    {
        // A model that is being fetched is never deleted. The download would keep writing into the
        // files being removed.
        if (IsDownloading(id)) return false;

        // If the engine cannot be released, nothing is deleted and the model stays usable as it
        // was.
        if (!await ReleaseEngine(id).ConfigureAwait(false)) return false;

        foreach (var file in LocalModels.Files(id))
        {
            foreach (var path in new[] { LocalModels.LocalPath(id, file), LocalModels.PartialPath(id, file) })
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    Log?.Invoke($"model {LocalModels.Key(id)}: delete {path} failed: {error.Message}");
                    // Listeners are notified before the rethrow, because some files may already be
                    // gone. The status can have moved from Downloaded to NotDownloaded.
                    Changed?.Invoke(id);
                    throw;
                }
            }
        }

        // This runs only after every file was removed. A delete that throws leaves these names in
        // place.
        AsciiPath.Forget(LocalModels.Files(id).Select(f => Path.GetFileName(f.RelativePath)), Log);
        Log?.Invoke($"model {LocalModels.Key(id)}: deleted");
        // A stale failure message is cleared after a delete, so the model shows as NotDownloaded
        // rather than Failed.
        lock (gate) errors.Remove(id);
        Changed?.Invoke(id);
        return true;
    }
}
