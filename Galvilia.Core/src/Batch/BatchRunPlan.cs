using Galvilia.Core.Localization;

namespace Galvilia.Core.Batch;

/// The WORK one run will do, as headcounts per phase — derived from the batch's
/// products and intersected with the file set the user chose.
///
/// The panel supplies what only it knows — the live per-file stage map and whether this run translates.
public sealed class BatchRunPlan
{
    public BatchRunPlan(IReadOnlyDictionary<string, BatchStage> stages, IEnumerable<BatchRunPhase> phases, bool translates, IReadOnlySet<string>? burnMembers = null)
    {
        Translates = translates;
        // Phases are kept in the caller's order, and a phase left with no members is dropped so
        // the plan shows only work that will happen.
        Phases = phases.Select(p => new Phase(p,
                stages.Where(kv => IncludesAtStart(p, kv.Value)
                                   && (p != BatchRunPhase.Burn || (burnMembers?.Contains(kv.Key) ?? true)))
                       .Select(kv => kv.Key).ToHashSet()))
            .Where(p => p.Members.Count > 0)
            .ToList();
    }

    /// One phase's membership: the chosen files that will go THROUGH it. Immutable — the panel
    /// recounts with Progress rather than mutating a plan it has shown.
    public sealed record Phase(BatchRunPhase Kind, IReadOnlySet<string> Members);

    public IReadOnlyList<Phase> Phases { get; }

    /// Whether this run translates.
    public bool Translates { get; }

    /// Which files enter each phase at the START of the run: only SubtitleReady files for the
    /// subtitle phase, SubtitleReady and Prepared files for the others.
    public static bool IncludesAtStart(BatchRunPhase phase, BatchStage stage)
    {
        if (phase == BatchRunPhase.Prepare)
        {
            return stage == BatchStage.SubtitleReady;
        }

        return stage is BatchStage.SubtitleReady or BatchStage.Prepared;
    }

    /// Whether a file has already completed one phase, judged from its stage alone: a file with
    /// no stage or a Failed one counts as past every phase, a Prepared/Burning/Done file is past
    /// the subtitle phase, and only a Done file is past the others.
    public static bool IsPast(BatchRunPhase phase, BatchStage? stage)
    {
        // A missing or Failed stage counts as done, so a file that drops out mid-run still lets
        // its phase's count reach its total.
        return (stage is null or BatchStage.Failed)
            || (phase == BatchRunPhase.Prepare
                ? stage is BatchStage.Prepared or BatchStage.Burning or BatchStage.Done
                : stage == BatchStage.Done);
    }

    /// Tallies completed vs total per phase against the BATCH TABLE's live stages, so
    /// the rows move WITH the batch.
    public BatchRunProgress Progress(Func<string, BatchStage?> stageOf)
    {
        List<BatchRunProgress.Row> rows = [];
        rows.AddRange(Phases
            .Select(p => new BatchRunProgress.Row(p.Kind,
                p.Members.Count(id => IsPast(p.Kind, stageOf(id))),
                p.Members.Count)));
        return new BatchRunProgress(rows, Translates);
    }
}
