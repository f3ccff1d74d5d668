using System.Diagnostics;

namespace Galvilia.Core.Diagnostics;

/// <summary>
/// Notices a frozen UI thread: every <see cref="Interval"/> it posts a no-op through <c>post</c> and times
/// how long the UI takes to run it. A probe unanswered for <see cref="HangThreshold"/> is logged as a hang,
/// and its eventual answer logs how long the freeze lasted. Between <see cref="Suspend"/> and
/// <see cref="Resume"/> (the machine sleeping) nothing is measured.
/// </summary>
public sealed class UiWatchdog(Func<Action, bool> post, Action<DiagLevel, string> log) : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan HangThreshold = TimeSpan.FromSeconds(5);

    private readonly object gate = new();
    private Timer? timer;
    private long sentAt = -1;   // Stopwatch timestamp of the probe in flight; -1 when none
    private int generation;     // probes of an earlier generation are ignored when they land
    private bool hangLogged, suspended, disposed;

    public void Start()
    {
        lock (gate) timer ??= new Timer(_ => Tick(), null, Interval, Interval);
    }

    private void Tick()
    {
        int probe;
        lock (gate)
        {
            if (suspended || disposed) return;
            if (sentAt >= 0)
            {
                var waited = Stopwatch.GetElapsedTime(sentAt);
                if (waited >= HangThreshold && !hangLogged)
                {
                    hangLogged = true;
                    log(DiagLevel.Warn, $"UI thread has not responded for {waited.TotalSeconds:0.0} s");
                }
                return;
            }
            sentAt = Stopwatch.GetTimestamp();
            probe = generation;
        }
        // The dispatcher is gone (shutting down): nothing to watch any more.
        if (!post(() => Answered(probe))) Dispose();
    }

    private void Answered(int probe)
    {
        lock (gate)
        {
            if (probe != generation || sentAt < 0) return;
            var waited = Stopwatch.GetElapsedTime(sentAt);
            if (hangLogged) log(DiagLevel.Warn, $"UI thread responded again after {waited.TotalSeconds:0.0} s");
            sentAt = -1;
            hangLogged = false;
        }
    }

    /// <summary>Stops measuring; a probe already in flight no longer counts.</summary>
    public void Suspend()
    {
        lock (gate)
        {
            suspended = true;
            generation++;
            sentAt = -1;
            hangLogged = false;
        }
    }

    public void Resume()
    {
        lock (gate) suspended = false;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
    }
}
