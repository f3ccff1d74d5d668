namespace Galvilia.Core.Licensing;

/// <summary>
/// Pure decision logic for the 2-day trial, kept free of I/O and the wall clock so
/// it is unit-testable end to end. <see cref="TrialStore"/> enforces it against
/// real persistence.
/// </summary>
/// <remarks>
/// <para><b>Why the judgement is monotonic.</b> Once <see cref="Record.Expired"/>
/// is true it never reverts, so a later clock reading cannot undo an ended
/// trial.</para>
///
/// <para>Times are passed in rather than read here, and every method is a
/// function of its inputs — no I/O, no clock, no mutable statics.</para>
/// </remarks>
public static class TrialPolicy
{
    /// <summary>Length of the trial.</summary>
    /// <remarks>Changing this constant only moves NEW trials, because an existing
    /// record keeps the expiry it was created with.</remarks>
    public static readonly TimeSpan Duration = TimeSpan.FromDays(2);

    /// <summary>How far backwards a clock may move before it reads as tampering
    /// rather than ordinary drift (a manual correction, a time-zone edit, NTP).
    /// Anything beyond this ends the trial.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Persisted trial state. Immutable: every operation here returns a new
    /// record rather than editing one in place.
    /// </summary>
    public sealed record Record(
        DateTimeOffset StartedAt,
        DateTimeOffset ExpiresAt,
        DateTimeOffset LastSeenAt,
        bool Expired);

    /// <summary>A brand-new record at the current trial length (see
    /// <see cref="Duration"/>).</summary>
    public static Record NewRecord(DateTimeOffset now) =>
        new(StartedAt: now, ExpiresAt: now + Duration, LastSeenAt: now, Expired: false);

    /// <summary>
    /// Re-judge the trial against the observed wall clock. Monotonic: an expired
    /// trial stays expired no matter what the clock subsequently reads. Two ways to
    /// <i>become</i> expired:
    /// <list type="bullet">
    ///   <item><b>Past <see cref="Record.ExpiresAt"/></b> — the ordinary end.</item>
    ///   <item><b>Clock moved backwards past <see cref="RollbackTolerance"/></b> —
    ///         relative to <see cref="Record.LastSeenAt"/>, so setting the date back
    ///         cannot extend the trial.</item>
    /// </list>
    /// </summary>
    public static Record Reevaluate(Record record, DateTimeOffset now)
    {
        var expired = record.Expired;

        if (!expired)
        {
            // Rollback is measured against the latest time ever seen. With LastSeenAt at 12:00, a
            // reading of 11:56 is drift and 11:54 expires the trial.
            var rolledBack = now < record.LastSeenAt - RollbackTolerance;
            // This is inclusive, so a reading exactly at ExpiresAt already counts as ended.
            var elapsed    = now >= record.ExpiresAt;
            if (rolledBack || elapsed) expired = true;
        }

        // Never let remembered time run backwards.
        return record with { Expired = expired, LastSeenAt = Max(record.LastSeenAt, now) };
    }

    /// <summary>
    /// Combines two observations: the earliest start and earliest expiry win, the
    /// latest last-seen time wins, and expired in either means expired. This extends
    /// monotonicity (<see cref="Reevaluate"/>) across every store so none of them can
    /// be used to resurrect the trial.
    /// </summary>
    public static Record? Merge(Record? a, Record? b) => (a, b) switch
    {
        (null, null)  => null,
        (null, _)     => b,
        (_, null)     => a,
        var (x, y)    => new Record(Min(x!.StartedAt, y!.StartedAt), Min(x.ExpiresAt, y.ExpiresAt), Max(x.LastSeenAt, y.LastSeenAt), x.Expired || y.Expired),
    };

    /// <summary>
    /// Null entries are skipped, and an empty sequence gives null, the same as "no trial ever
    /// started".
    /// </summary>
    public static Record? Merge(IEnumerable<Record?> records) => records.Aggregate<Record?, Record?>(null, Merge);

    /// <summary>How long remains, or null once ended.</summary>
    public static TimeSpan? TimeUntilExpiry(Record record, DateTimeOffset now)
    {
        if (record.Expired) return null;
        var remaining = record.ExpiresAt - now;
        // Zero or negative remaining time reads as null even while Expired is still false, because
        // Reevaluate has not run yet.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    /// <summary>Whole days left, rounded up — 1 while any time remains and 0 once the
    /// trial has ended.</summary>
    /// <remarks>Rounds UP so the figure never lies: a trial with 10 hours left reads
    /// "1 day", not 0, and one with 30 seconds left still reads 1.</remarks>
    public static int DaysRemaining(Record record, DateTimeOffset now)
    {
        if (record.Expired) return 0;
        var remaining = record.ExpiresAt - now;
        // For example, 36 hours left is 1.5 days, which rounds up to 2. Exactly 48 hours gives 2.
        return remaining <= TimeSpan.Zero
            ? 0
            : Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds / 86400.0));
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
}
