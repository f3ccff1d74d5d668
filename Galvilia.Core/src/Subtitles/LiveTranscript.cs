using Galvilia.Core.BreezeWhisper;

namespace Galvilia.Core.Subtitles;

/// <summary>One recognised segment of a running transcription, in seconds.</summary>
public sealed record LiveSegment(double Start, double End, string Text);

/// <summary>One transcription, as its segments arrive. While it runs, every segment lands here, in order; when it ends, a successful result's segments replace the live ones if they differ.</summary>
public sealed class LiveTranscript
{
    private readonly List<LiveSegment> segments = new();

    private LiveTranscript(string mediaPath)
    {
        MediaPath = mediaPath;
        StartedAt = DateTime.Now;
    }

    public string MediaPath { get; }
    public DateTime StartedAt { get; }
    public LiveTranscriptState State { get; private set; }
    public event Action<LiveTranscript>? Changed;

    /// <summary>Raised when a transcription starts, before it becomes <see cref="Current"/>.</summary>
    public static event Action<LiveTranscript>? Started;

    /// <summary>Ambient: the transcription running in the current logical flow, so code deep in the pipeline reaches it without being handed it.</summary>
    private static readonly System.Threading.AsyncLocal<LiveTranscript?> current = new();
    public static LiveTranscript? Current => current.Value;

    /// <summary>Transcriptions stay readable after they end; past this many, the oldest are dropped.</summary>
    public const int MaxRecent = 30;
    private static readonly List<LiveTranscript> recent = new();
    /// <summary>
    /// A copy under the lock, so readers can enumerate while runs are added.
    /// </summary>
    public static IReadOnlyList<LiveTranscript> Recent { get { lock (recent) return [.. recent]; } }

    public IReadOnlyList<LiveSegment> Segments { get { lock (segments) return [.. segments]; } }
    /// <summary>Bumped whenever the segments are cleared or replaced rather than appended to.</summary>
    public int Revision { get; private set; }
    public (int Revision, IReadOnlyList<LiveSegment> Segments, LiveTranscriptState State) Snapshot()
        { lock (segments) return (Revision, [.. segments], State); }

    /// <summary>Empty text is dropped, and nothing is added once the run has finished.</summary>
    public void Add(double start, double end, string text)
    {
        var trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0) return;
        lock (segments)
        {
            // Checked under the lock so an Add racing Finish cannot land after the state changes.
            if (State != LiveTranscriptState.Running) return;
            // An end before the start is clamped so no segment has negative length.
            segments.Add(new(start, Math.Max(start, end), trimmed));
        }
        // Changed is raised outside the lock so handlers can call Snapshot without re-entering it.
        Changed?.Invoke(this);
    }

    /// <summary>Drops the segments received so far.</summary>
    public void Restart()
    {
        lock (segments)
        {
            // Clearing nothing bumps no revision and raises no event.
            if (segments.Count == 0) return;
            segments.Clear();
            Revision++;
        }
        Changed?.Invoke(this);
    }

    /// <summary>Records how the run ended.</summary>
    private void Finish(TranscribeOutcome outcome)
    {
        lock (segments)
        {
            if (outcome is TranscribeOutcome.Succeeded ok)
            {
                // The result's segments replace the live ones when they differ.
                var final = ok.Segments.Select(s => new LiveSegment(s.Start, Math.Max(s.Start, s.End), s.Text.Trim())).Where(s => s.Text.Length > 0).ToList();
                // Record equality compares start, end and text, so an identical final result
                // leaves Revision alone and viewers need not rebuild.
                if (!final.SequenceEqual(segments)) { segments.Clear(); segments.AddRange(final); Revision++; }
            }
            // Any outcome other than success or cancel, including a null one from a throwing run,
            // counts as failed.
            State = outcome switch
            {
                TranscribeOutcome.Succeeded => LiveTranscriptState.Succeeded,
                TranscribeOutcome.Cancelled => LiveTranscriptState.Cancelled,
                _ => LiveTranscriptState.Failed,
            };
        }
        Changed?.Invoke(this);
    }

    /// <summary>Runs one transcription of <paramref name="mediaPath"/> as the current live transcript.</summary>
    public static async Task<TranscribeOutcome> RunAsync(string mediaPath, Func<Task<TranscribeOutcome>> run)
    {
        var live = new LiveTranscript(mediaPath);
        lock (recent)
        {
            recent.Add(live);
            // Oldest first in the list, so trimming the head drops the oldest runs.
            if (recent.Count > MaxRecent) recent.RemoveRange(0, recent.Count - MaxRecent);
        }
        Started?.Invoke(live);
        // Set inside this async method, so the value flows into run and its continuations but is
        // not seen by the caller once it resumes.
        current.Value = live;
        TranscribeOutcome? outcome = null;
        // outcome stays null if run throws; the finally still marks the transcript finished.
        try { return outcome = await run().ConfigureAwait(false); }
        finally { live.Finish(outcome!); }
    }
}
