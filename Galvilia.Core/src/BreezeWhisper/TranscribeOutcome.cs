/*
 * Represents how a transcription round ends as one of three nested records: success, failure or
 * cancellation.
 */
namespace Galvilia.Core.BreezeWhisper;

public abstract record TranscribeOutcome
{
    public sealed record Succeeded(
        IReadOnlyList<BreezeWhisperContract.Segment> Segments,
        string Model,
        string Language) : TranscribeOutcome;

    /// <summary>
    /// ErrorCode and Detail default to null, so a failure can carry only its message.
    /// </summary>
    public sealed record Failed(string Message, string? ErrorCode = null, string? Detail = null)
        : TranscribeOutcome;

    public sealed record Cancelled : TranscribeOutcome;
}
