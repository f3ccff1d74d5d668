using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galvilia.Core.Convert;
using Galvilia.Core.Diagnostics;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Queue;

/// <summary>
/// The conversion queue: runs its jobs one at a time, in order, through the function the App hands it.
/// It lives on the UI thread - every member is called there, and the job states change there too (the
/// progress reports come back through <see cref="Progress{T}"/>, which posts to the thread's context).
/// A run lasts from the first job started while idle until no job is waiting; <see cref="RunProgress"/>
/// covers that run and <see cref="RunCompleted"/> ends it.
/// </summary>
public sealed class ConvertQueue : INotifyPropertyChanged
{
    private readonly Func<QueueJob, IProgress<ConvertProgress>, Action<Process>, CancellationToken, Task<ConvertOutcome>> runJob;
    private readonly HashSet<QueueJob> unseen = [];
    private List<QueueJob>? run;
    private CancellationTokenSource? activeCts;
    private Process? activeProcess;

    public ConvertQueue(Func<QueueJob, IProgress<ConvertProgress>, Action<Process>, CancellationToken, Task<ConvertOutcome>> runJob)
    {
        this.runJob = runJob;
        // A language switch re-translates what the rows show themselves.
        Loc.Changed += () => { foreach (var job in Jobs) job.RaiseTexts(); };
    }

    public ObservableCollection<QueueJob> Jobs { get; } = [];

    /// <summary>Asked before every admission (new job, retry); the App wires it to the licence.</summary>
    public Func<bool> AcceptsNewJobs { get; set; } = () => true;

    /// <summary>Raised on the UI thread for every job that reaches an end state, including a waiting job cancelled.</summary>
    public event Action<QueueJob>? JobFinished;

    /// <summary>Raised when a run ends, with the jobs that were started in it, in run order.</summary>
    public event Action<IReadOnlyList<QueueJob>>? RunCompleted;

    public event PropertyChangedEventHandler? PropertyChanged;

    public QueueJob? ActiveJob { get; private set; }

    public bool IsActive => run is not null;

    public bool HasClearable => Jobs.Any(j => j.IsFinished);

    /// <summary>Finished since the panel was last looked at (<see cref="MarkViewed"/>).</summary>
    public int UnseenFinishedCount => unseen.Count;

    public int UnfinishedCount => Jobs.Count(j => !j.IsFinished);

    /// <summary>The current run's totals; null while idle.</summary>
    public QueueRunProgress? RunProgress => run is null ? null
        : QueueRunProgress.Compute(run.Select(j => new QueueRunProgress.Entry(j.State, j.Progress, j.SourceName)).ToList());

    /// <summary>Null when <see cref="AcceptsNewJobs"/> refuses. <paramref name="startImmediately"/> starts an idle
    /// queue before returning (the panel's Start); otherwise the start is posted, so a caller can first attach
    /// to the job it got back.</summary>
    public QueueJob? TryEnqueue(ConvertRequest request, LocText label, LocText? successNote = null,
        bool fromPanel = false, bool startImmediately = true)
    {
        if (!AcceptsNewJobs()) return null;
        var job = new QueueJob(request, label, successNote) { FromPanel = fromPanel };
        Jobs.Add(job);
        run?.Add(job);
        Diag.Info("queue", $"enqueue {job.Id} {job.OperationText}: {request.Source.Path}");
        Start(startImmediately);
        Changed();
        return job;
    }

    /// <summary>True when a waiting or running job would write the same output from the same source.</summary>
    public bool HasPendingDuplicate(ConvertRequest request)
        => Jobs.Any(j => !j.IsFinished && SameWork(j.Request, request));

    private static bool SameWork(ConvertRequest a, ConvertRequest b)
        => string.Equals(a.Source.Path, b.Source.Path, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.OutputDirectory, b.OutputDirectory, StringComparison.OrdinalIgnoreCase)
           // The excluded-track set compares by reference inside the record, so it is compared apart.
           && a.Preset with { RemuxExcludedAudio = b.Preset.RemuxExcludedAudio } == b.Preset
           && a.Preset.RemuxExcludedAudio.SetEquals(b.Preset.RemuxExcludedAudio)
           && a.Trim == b.Trim && a.SubtitleBurn == b.SubtitleBurn && a.SubtitleMux == b.SubtitleMux
           && a.OutputBaseName == b.OutputBaseName && a.OutputExtension == b.OutputExtension;

    /// <summary>Holds the running ffmpeg where it is (the process is suspended); the bar keeps its place.</summary>
    public void Pause(QueueJob job)
    {
        if (!job.CanPause || job != ActiveJob || !Suspend(true)) return;
        job.State = QueueJobState.Paused;
        Changed();
    }

    public void Resume(QueueJob job)
    {
        if (!job.CanResume || job != ActiveJob) return;
        Suspend(false);
        job.State = QueueJobState.Running;
        Changed();
    }

    /// <summary>A waiting job ends at once; a running or paused one is stopped and ends as its run reports.</summary>
    public void Cancel(QueueJob job)
    {
        if (!job.CanCancel) return;
        if (job.State == QueueJobState.Queued)
        {
            job.State = QueueJobState.Cancelled;
            Finished(job);
            return;
        }
        job.IsCancelling = true;
        // A suspended ffmpeg cannot read its "q", so it runs again first.
        if (job.State == QueueJobState.Paused) Suspend(false);
        activeCts?.Cancel();
    }

    public void CancelActive()
    {
        if (ActiveJob is { } job) Cancel(job);
    }

    /// <summary>Puts a failed job back at the end of the line, with its original request.</summary>
    public void Retry(QueueJob job)
    {
        if (!job.CanRetry) return;
        unseen.Remove(job);
        job.RetryCount++;
        job.Outcome = null;
        job.OutputSize = null;
        (job.Progress, job.Speed, job.StartedAt, job.FinishedAt) = (0, null, null, null);
        job.Output.Clear();
        Jobs.Move(Jobs.IndexOf(job), Jobs.Count - 1);
        job.State = QueueJobState.Queued;
        if (run is not null && !run.Contains(job)) run.Add(job);
        Start(true);
        Changed();
    }

    public void Remove(QueueJob job)
    {
        if (!job.CanRemove) return;
        Jobs.Remove(job);
        unseen.Remove(job);
        Changed();
    }

    public void ClearFinished()
    {
        foreach (var job in Jobs.Where(j => j.IsFinished).ToList()) Remove(job);
    }

    public void MarkViewed()
    {
        unseen.Clear();
        Changed();
    }

    private void Start(bool now)
    {
        if (run is not null || !Jobs.Any(j => j.State == QueueJobState.Queued)) return;
        run = Jobs.Where(j => j.State == QueueJobState.Queued).ToList();
        if (now) _ = RunAsync();
        else if (SynchronizationContext.Current is { } context) context.Post(_ => _ = RunAsync(), null);
        else _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (Jobs.FirstOrDefault(j => j.State == QueueJobState.Queued) is { } job)
        {
            if (!run!.Contains(job)) run.Add(job);
            ActiveJob = job;
            job.StartedAt = DateTime.Now;
            job.State = QueueJobState.Running;
            Changed();
            using var cts = activeCts = new CancellationTokenSource();
            var progress = new Progress<ConvertProgress>(p =>
            {
                // A report posted before the end can land after it.
                if (job.State is not (QueueJobState.Running or QueueJobState.Paused)) return;
                (job.Progress, job.Speed, job.IsFinalizing) = (p.Fraction, p.Speed, p.Finalizing);
                Changed();
            });
            ConvertOutcome outcome;
            try
            {
                // The tap follows this flow into every process the job starts: its command line and stderr.
                using (ProcessRunner.TapOutput((line, isStdErr) => { if (isStdErr) job.Output.Append(line); }))
                    outcome = await runJob(job, progress, p => activeProcess = p, cts.Token);
            }
            catch (OperationCanceledException)
            {
                outcome = new ConvertOutcome(ConvertStatus.Cancelled, null, LocText.Of(() => Loc.L("已取消，未生成输出文件。")), null, null, null, []);
            }
            catch (Exception ex)
            {
                Diag.Error("queue", $"job {job.Id} threw: {ex}");
                outcome = new ConvertOutcome(ConvertStatus.Failed, null, LocText.Of(() => Loc.L("转换失败")), LocText.Fixed(ex.Message), null, null, [])
                    { ErrorKind = ConvertErrorKind.Unknown };
            }
            (activeCts, activeProcess, ActiveJob) = (null, null, null);
            job.Outcome = outcome;
            if (outcome.Status == ConvertStatus.Succeeded)
            {
                job.Progress = 1;
                job.OutputSize = outcome.OutputPath is { } path && File.Exists(path) ? new FileInfo(path).Length : null;
            }
            (job.Speed, job.IsFinalizing, job.IsCancelling) = (null, false, false);
            job.State = outcome.Status switch
            {
                ConvertStatus.Succeeded => QueueJobState.Succeeded,
                ConvertStatus.Cancelled => QueueJobState.Cancelled,
                _ => QueueJobState.Failed,
            };
            Finished(job);
        }
        var ran = run!.Where(j => j.StartedAt is not null).ToList();
        run = null;
        Changed();
        Diag.Info("queue", $"run completed: {ran.Count} job(s)");
        RunCompleted?.Invoke(ran);
    }

    private void Finished(QueueJob job)
    {
        job.FinishedAt = DateTime.Now;
        unseen.Add(job);
        Diag.Info("queue", $"job {job.Id} {job.State}{(job.Outcome?.UserMessage is { } m ? ": " + m : "")}");
        Changed();
        JobFinished?.Invoke(job);
    }

    // The queue's own values all derive from the jobs, so one change notice says "read them again".
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>Stops or continues the active job's running process; false when there is none.</summary>
    private bool Suspend(bool suspend)
    {
        if (activeProcess is not { HasExited: false } process) return false;
        try
        {
            if (OperatingSystem.IsWindows()) return (suspend ? NtSuspendProcess(process.Handle) : NtResumeProcess(process.Handle)) == 0;
            return kill(process.Id, suspend ? SigStop : SigCont) == 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false; // it ended meanwhile
        }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    private const int SigCont = 18, SigStop = 19; // Linux numbering

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
