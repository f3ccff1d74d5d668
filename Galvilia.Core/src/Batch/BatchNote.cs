using Galvilia.Core.Localization;

namespace Galvilia.Core.Batch;

/// A one-line preview of what the batch will do with a file: a badge, a detail and a tone.
public sealed record BatchNote
{
    /// <summary>
    /// Tone defaults to Neutral so most notes need only a badge and a detail.
    /// </summary>
    public BatchNote(LocText Badge, LocText Detail, BatchNoteTone Tone = BatchNoteTone.Neutral)
    {
        this.Badge = Badge;
        this.Detail = Detail;
        this.Tone = Tone;
    }

    /// The verb shown as the badge.
    public LocText Badge { get; init; }

    /// What the badge resolves against.
    public LocText Detail { get; init; }

    public BatchNoteTone Tone { get; init; }

    /// <summary>
    /// Lets a note be split positionally into badge, detail and tone.
    /// </summary>
    public void Deconstruct(out LocText Badge, out LocText Detail, out BatchNoteTone Tone)
    {
        Badge = this.Badge;
        Detail = this.Detail;
        Tone = this.Tone;
    }
}
