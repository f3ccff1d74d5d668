/*
 * Runs ConvertQueue with a job function that either really remuxes through Converter and ffmpeg
 * or, for one test, plays an ffmpeg test source in real time so there is a live process to pause.
 * Jobs run in the background, so tests watch the queue through JobFinished and RunCompleted and
 * poll job state with Until. Together the tests check run order, progress totals, pause and
 * resume, cancel and retry, the admission gate and duplicate detection.
 */
using System.Diagnostics;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;

namespace Galvilia.Core.Tests.Queue;

public sealed class ConvertQueueTests : IDisposable
{
    /// <summary>
    /// One bound for both the RunCompleted await and Until's polling.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly TestMedia media = new();
    private readonly string output;

    /// <summary>
    /// Remux outputs land in this per-test folder, so a.mp4 becomes out/a.mkv.
    /// </summary>
    public ConvertQueueTests() => output = Directory.CreateDirectory(media.PathOf("out")).FullName;

    public void Dispose() => media.Dispose();

    /// <summary>The function the App hands the queue (ConvertViewModel.RunJobAsync).</summary>
    private Task<ConvertOutcome> RunThroughConverter(QueueJob job, IProgress<ConvertProgress> progress, Action<Process> onStarted, CancellationToken ct)
        => new Converter(media.Paths, media.PathOf("logs")).RunAsync(job.Request, new EncoderProbeResult("test", DateTime.UtcNow, []), progress, ct, onStarted);

    /// <summary>
    /// Probes the file first, so a request records the source as it was at enqueue time, even if
    /// the file later moves.
    /// </summary>
    private async Task<ConvertRequest> RemuxRequest(string file)
        => new(await MediaProbe.ProbeAsync(media.Paths, file, default), new ConvertPreset { Mode = ConvertMode.Remux, RemuxContainer = "mkv" }, output);

    private static LocText Label(ConvertRequest request) => LocText.Of(() => QueueText.OperationLabel(request));

    /// <summary>
    /// Polls every 20 ms and fails the test through Assert.True once Wait has passed.
    /// </summary>
    private static void Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < Wait, "timed out waiting for the queue");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task Two_jobs_run_in_turn_through_the_converter()
    {
        var queue = new ConvertQueue(RunThroughConverter);
        var finished = new List<QueueJob>();
        var completed = new TaskCompletionSource<IReadOnlyList<QueueJob>>();
        queue.JobFinished += finished.Add;
        // SetResult throws if called twice, so this also checks that a single run ends with a
        // single RunCompleted.
        queue.RunCompleted += completed.SetResult;

        var (a, b) = (await RemuxRequest(media.Video("a.mp4")), await RemuxRequest(media.Video("b.mp4")));
        var first = queue.TryEnqueue(a, Label(a))!;
        var second = queue.TryEnqueue(b, Label(b))!;
        // The queue is active and counts both jobs right after enqueue, before either has
        // finished.
        Assert.True(queue.IsActive);
        Assert.Equal(2, queue.RunProgress!.Total);

        var ran = await completed.Task.WaitAsync(Wait);

        Assert.Equal([first, second], ran);
        Assert.Equal([first, second], finished);
        Assert.All(ran, j => Assert.Equal(QueueJobState.Succeeded, j.State));
        // The first job finishing no later than the second starts shows jobs run one at a time.
        Assert.True(first.FinishedAt <= second.StartedAt);
        Assert.Equal(Path.Combine(output, "b.mkv"), second.Outcome!.OutputPath);
        // OutputSize must match the real size of the file on disk.
        Assert.Equal(new FileInfo(second.Outcome.OutputPath!).Length, second.OutputSize);
        Assert.Contains("ffmpeg", first.Output.Text); // the job's own command line and stderr
        Assert.False(queue.IsActive);
        Assert.Null(queue.RunProgress);
        // Both finished jobs stay unseen until MarkViewed.
        Assert.Equal(2, queue.UnseenFinishedCount);

        queue.MarkViewed();
        queue.ClearFinished();
        Assert.Equal(0, queue.UnseenFinishedCount);
        Assert.Empty(queue.Jobs);
    }

    [Fact]
    public async Task Pause_cancel_and_retry_move_jobs_through_their_states()
    {
        // Both sources are 1-second clips; the slow job's time comes from Slow's 20-second source,
        // not from this file.
        var slowSource = media.Video("slow.mp4", 1);
        var missing = media.Video("moved.mp4", 1);
        // The slow job plays a test source in real time, so there is a running ffmpeg to pause.
        var queue = new ConvertQueue((job, progress, onStarted, ct) => job.Request.Source.Path != slowSource
            ? RunThroughConverter(job, progress, onStarted, ct)
            : Slow(progress, onStarted, ct));
        var runs = new List<IReadOnlyList<QueueJob>>();
        queue.RunCompleted += runs.Add;

        var slowRequest = await RemuxRequest(slowSource);
        var slow = queue.TryEnqueue(slowRequest, Label(slowRequest))!;
        var failing = queue.TryEnqueue(await RemuxRequest(missing), LocText.Fixed("moved"))!;
        // The request was probed while the file existed, so the job is queued and fails only when
        // its turn comes, with SourceMissing.
        File.Move(missing, missing + ".away"); // probed, then gone before its turn
        // Pausing waits for a first progress report, so a running ffmpeg exists to suspend.
        Until(() => slow.Progress > 0);

        queue.Pause(slow);
        Assert.Equal(QueueJobState.Paused, slow.State);
        Assert.Equal(QueueText.StateLabel(QueueJobState.Paused), slow.StateLabel);
        Assert.True(slow.CanResume && !slow.CanPause);
        Assert.Equal((0, 1), (queue.RunProgress!.Finished, queue.RunProgress.CurrentIndex)); // paused is not finished
        var pausedAt = slow.Progress;
        // 600 ms with unchanged progress shows the process is actually suspended, not just marked
        // Paused.
        Thread.Sleep(600);
        Assert.Equal(pausedAt, slow.Progress); // the process really stands still

        queue.Resume(slow);
        Assert.Equal(QueueJobState.Running, slow.State);
        Until(() => slow.Progress > pausedAt);
        // Compares the total line with one built from known values: 2 jobs, 0 finished, index 1,
        // slow.mp4. The two fractions are copied from the live progress, so only the counts and
        // name are checked.
        Assert.Equal(QueueText.TotalLine(queue.RunProgress!), QueueText.TotalLine(new QueueRunProgress(2, 0, 1, "slow.mp4", queue.RunProgress!.CurrentFraction, queue.RunProgress.Fraction)));

        // Cancelling the running job lets the queue move on to the failing job, so one run ends
        // holding both.
        queue.Cancel(slow);
        Until(() => runs.Count == 1);
        Assert.Equal(QueueJobState.Cancelled, slow.State);
        Assert.Equal(QueueJobState.Failed, failing.State);
        Assert.Equal(ConvertErrorKind.SourceMissing, failing.Outcome!.ErrorKind);
        Assert.Equal([slow, failing], runs[0]);
        // A cancelled job cannot be retried; the failed one can.
        Assert.False(slow.CanRetry);

        File.Move(missing + ".away", missing);
        // Retry starts a new run holding only that job and bumps RetryCount to 1.
        queue.Retry(failing);
        Until(() => runs.Count == 2);
        Assert.Equal(QueueJobState.Succeeded, failing.State);
        Assert.Equal(1, failing.RetryCount);
        Assert.Equal([failing], runs[1]);
        Assert.Equal(0, queue.UnfinishedCount);
    }

    [Fact]
    public async Task Admission_gate_waiting_cancel_and_duplicates()
    {
        // While the gate returns false, TryEnqueue returns null and adds nothing.
        var queue = new ConvertQueue(RunThroughConverter) { AcceptsNewJobs = () => false };
        var request = await RemuxRequest(media.Video());
        Assert.Null(queue.TryEnqueue(request, Label(request)));
        Assert.Empty(queue.Jobs);

        queue.AcceptsNewJobs = () => true;
        var finished = new List<QueueJob>();
        queue.JobFinished += finished.Add;
        var running = queue.TryEnqueue(request, Label(request))!;
        // The same request queued twice: the first starts, the second waits behind it.
        var waiting = queue.TryEnqueue(request, Label(request))!;
        // A copy made with `with { }` is still a duplicate, so matching is by value. Changing only
        // the container makes it a different request.
        Assert.True(queue.HasPendingDuplicate(request with { }));
        Assert.False(queue.HasPendingDuplicate(request with { Preset = request.Preset with { RemuxContainer = "mp4" } }));

        // A job still waiting its turn ends at once and never starts.
        queue.Cancel(waiting);
        Assert.Equal(QueueJobState.Cancelled, waiting.State);
        Until(() => !queue.IsActive);

        Assert.Null(waiting.StartedAt);
        // The waiting job finishes first because cancelling a job that hasn't started ends it at
        // once.
        Assert.Equal([waiting, running], finished);
        Assert.Equal(QueueJobState.Succeeded, running.State);
        // Once both jobs have ended, nothing pending matches the request.
        Assert.False(queue.HasPendingDuplicate(request));
    }

    /// <summary>
    /// Runs ffmpeg with -re over a 20-second test source and writes progress to stdout, so the job
    /// takes about 20 s of real time and can be paused, resumed or cancelled through the process
    /// handed to onStarted.
    /// </summary>
    private async Task<ConvertOutcome> Slow(IProgress<ConvertProgress> progress, Action<Process> onStarted, CancellationToken ct)
    {
        var seconds = 0.0;
        var result = await ProcessRunner.RunAsync(media.Paths.FfmpegExe,
            ["-hide_banner", "-re", "-f", "lavfi", "-i", "testsrc=size=64x64:rate=10:duration=20", "-progress", "pipe:1", "-f", "null", "-"],
            line =>
            {
                // line[12..] skips the 12 characters of "out_time_us=". Only increasing times are
                // reported, e.g. out_time_us=5000000 gives 5 s and a fraction of 5/20 = 0.25.
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us) && us / 1e6 > seconds)
                    progress.Report(new ConvertProgress((seconds = us / 1e6) / 20, seconds, 1, false));
            },
            ct, onStarted: onStarted);
        // A cancelled process maps to a Cancelled outcome; any other end counts as success.
        return result.WasCancelled
            ? new ConvertOutcome(ConvertStatus.Cancelled, null, LocText.Fixed("cancelled"), null, null, null, [])
            : new ConvertOutcome(ConvertStatus.Succeeded, null, LocText.Fixed("done"), null, null, null, []);
    }
}
