using System.ComponentModel;
using System.Runtime.CompilerServices;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Presentation;

namespace Galvilia.Core.Queue;

/// <summary>One queued task. Carries the full <see cref="ConvertRequest"/>, so a
/// retry runs exactly what was originally asked - never a guess from the filename.</summary>
public sealed class QueueJob : INotifyPropertyChanged
{
    private QueueJobState state;
    private double progress;
    private double? speed;
    private bool isCancelling;
    private ConvertOutcome? outcome;
    private long? outputSize;
    private int retryCount;
    private bool isFinalizing;
    private DateTime? startedAt;
    private DateTime? finishedAt;

    public Guid Id { get; } = Guid.NewGuid();

    public QueueJobOutput Output { get; } = new();

    public ConvertRequest Request { get; }

    public string SourcePath => Request.Source.Path;

    public string SourceName => Path.GetFileName(Request.Source.Path);

    /// <summary>What the job does, derived from its request by queue-admission - the
    /// cleaning mix and the chosen transcript format, recomputed on every enqueue so a
    /// retry of an edited request is accurate. Collapsible jobs (several selected
    /// files, one request) read "Clean up N subtitles" whatever the single-file fallback.</summary>
    public LocText OperationLabel { get; }

    /// <summary>What the result is, as an advisory beneath a successful job's line
    /// ("may need manual review", for an ffprobe-fallback export); null for most.</summary>
    public LocText? SuccessNote { get; }

    /// <summary>Job-panel cleaning: its shape is the panel's, its presentation the
    /// job's. Changes the execution mix only; <see cref="Request"/> stays what the
    /// user admitted, so a retry means exactly that.</summary>
    public bool FromPanel { get; init; }

    /// <summary>
    /// A state change also raises every derived flag and text, since the Can* properties and the
    /// labels all read State.
    /// </summary>
    public QueueJobState State { get => state; internal set { if (Set(ref state, value)) RaiseDerived(); } }

    /// <summary>
    /// ProgressText is derived from Progress, Speed and IsFinalizing, so each of their setters
    /// raises it too.
    /// </summary>
    public double Progress { get => progress; internal set { if (Set(ref progress, value)) Raise(nameof(ProgressText)); } }

    public double? Speed { get => speed; internal set { if (Set(ref speed, value)) Raise(nameof(ProgressText)); } }

    /// <summary>Work is done and postflight (the size fact, a last attest re-hash) is running;
    /// the bar would otherwise freeze at 100, indistinguishable from a stall. Presentation only -
    /// the inner state is untouched, so Cancel and Solidify still see Running.</summary>
    public bool IsFinalizing { get => isFinalizing; internal set { if (Set(ref isFinalizing, value)) Raise(nameof(ProgressText)); } }

    /// <summary>
    /// IsCancelling gates CanPause, CanResume and CanCancel, so changing it refreshes the derived
    /// set.
    /// </summary>
    public bool IsCancelling { get => isCancelling; internal set { if (Set(ref isCancelling, value)) RaiseDerived(); } }

    /// <summary>
    /// FailureMessage, FailureDetail, CanReveal and OutputName read Outcome, so a new outcome
    /// raises them.
    /// </summary>
    public ConvertOutcome? Outcome { get => outcome; internal set { if (Set(ref outcome, value)) RaiseDerived(); } }

    /// <summary>File size at completion time; persisted, so Arrange can sort it across
    /// restarts (the session log dies with the process).</summary>
    public long? OutputSize { get => outputSize; internal set => Set(ref outputSize, value); }

    /// <summary>How many times this job was retried; persisted, an explicit sort column
    /// ("Retried" asks for it, not any status line). Survives restarts like OutputSize.</summary>
    public int RetryCount { get => retryCount; internal set => Set(ref retryCount, value); }

    public DateTime? StartedAt { get => startedAt; internal set => Set(ref startedAt, value); }

    public DateTime? FinishedAt { get => finishedAt; internal set => Set(ref finishedAt, value); }

    /// <summary>
    /// Finished means one of the three terminal states; only those can be removed.
    /// </summary>
    public bool IsFinished => State is QueueJobState.Succeeded or QueueJobState.Failed or QueueJobState.Cancelled;

    public bool CanPause => State == QueueJobState.Running && !IsCancelling;

    public bool CanResume => State == QueueJobState.Paused && !IsCancelling;

    /// <summary>
    /// Operator precedence makes the is-pattern bind first, so the !IsCancelling condition applies
    /// to all three states; a job already cancelling cannot be cancelled twice.
    /// </summary>
    public bool CanCancel => State is QueueJobState.Queued or QueueJobState.Running or QueueJobState.Paused
        && !IsCancelling;

    /// <summary>
    /// Only Failed can be retried; a cancelled job cannot.
    /// </summary>
    public bool CanRetry => State == QueueJobState.Failed;

    public bool CanRemove => IsFinished;

    public bool CanReveal => State == QueueJobState.Succeeded && Outcome?.OutputPath is not null;

    // ---- Display text (advisory; the engine's own stderr always rides along) -

    public string StateLabel => QueueText.StateLabel(State);

    public string ProgressText => QueueText.ProgressLine(Progress, Speed, IsFinalizing);

    /// <summary>The determinate bar is meaningful while a job is (or, paused, was) in work.</summary>
    public bool ShowProgress => State is QueueJobState.Running or QueueJobState.Paused;

    /// <summary>Persisted failure fields; queryable after restart, not just from the session log.</summary>
    public string? FailureMessage => State == QueueJobState.Failed ? Outcome?.UserMessage?.ToString() : null;

    public string? FailureDetail => State == QueueJobState.Failed ? Outcome?.Detail?.ToString() : null;

    /// <summary>The operation column, resolved against the display language - the
    /// recorded kind key never changed, so a sort survives a language switch.</summary>
    public string OperationText => OperationLabel.ToString();

    /// <summary>A language switch re-translates what the rows show themselves.</summary>
    internal void RaiseTexts()
    {
        // Only the language-dependent texts are raised here; the state flags do not change with a
        // language switch.
        foreach (string name in new[]
        {
            nameof(StateLabel), nameof(ProgressText), nameof(FailureMessage),
            nameof(FailureDetail), nameof(OperationText),
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The output file's name, once there is one; recomputed when the outcome lands.</summary>
    public string? OutputName => Path.GetFileName(Outcome?.OutputPath);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void RaiseDerived()
    {
        foreach (string name in new[]
        {
            nameof(IsFinished), nameof(CanPause), nameof(CanResume), nameof(CanCancel),
            nameof(CanRetry), nameof(CanRemove), nameof(CanReveal), nameof(StateLabel),
            nameof(ShowProgress), nameof(FailureMessage), nameof(FailureDetail), nameof(OutputName),
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Set raises the changed property itself and returns true only on a real change, so callers
    /// raise the dependent names only when something actually changed.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        return true;
    }

    /// <summary>
    /// Id is a fresh Guid for every construction, so two jobs built from the same request still
    /// have distinct identities.
    /// </summary>
    public QueueJob(ConvertRequest request, LocText operationLabel, LocText? successNote = null)
    {
        Request = request;
        OperationLabel = operationLabel;
        SuccessNote = successNote;
    }

    public override string ToString() => SourceName;
}

/// <summary>Where a <see cref="QueueJob"/> is in its life.</summary>
public enum QueueJobState
{
    Queued,
    Running,
    Paused,
    Succeeded,
    Failed,
    Cancelled,
}
