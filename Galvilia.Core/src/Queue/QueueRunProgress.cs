namespace Galvilia.Core.Queue;

/// <summary>
/// 佇列執行中的整體進度彙總（<see cref="QueueRunProgress.Compute"/>）。
/// 純計算 record：吃「列出的佇列狀態 + 作業狀態」算出『目前第幾張／全部共幾張、整體百分比』，
/// <c>CurrentFraction</c> 只在「第一張執行中的那張」有值（其餘為 null——轉檔中只會有一張
/// 且在最前面，但本入參允許亂序以保險），<c>Fraction</c> 在有項目時永遠有值（零張則整份為 null）。
/// </summary>
public sealed record QueueRunProgress(
    int Total,
    int Finished,
    int? CurrentIndex,
    string? CurrentName,
    double? CurrentFraction,
    double Fraction)
{
    /// <summary>彙算一份佇列進度快照片段；零張回 null。</summary>
    /// <param name="jobs">佇列項目（狀態、即時比、檔名），順序即佇列順序。</param>
    public static QueueRunProgress? Compute(IReadOnlyList<Entry> jobs)
    {
        // An empty queue has no meaningful percentage, so callers get null instead of a division
        // by zero.
        if (jobs.Count == 0) return null;

        var sum = 0d;
        var finished = 0;
        int? currentIndex = null;
        string? currentName = null;
        double? currentFraction = null;
        for (var i = 0; i < jobs.Count; i++)
        {
            var j = jobs[i];
            switch (j.State)
            {
                case QueueJobState.Queued:
                    break;
                case QueueJobState.Running:
                case QueueJobState.Paused:
                    // Progress is clamped to 0..1 so a bad live ratio cannot push the overall
                    // fraction past 100%.
                    var f = Math.Clamp(j.Progress, 0d, 1d);
                    sum += f;
                    // Only the first running item in list order becomes "current"; CurrentIndex is
                    // 1-based, e.g. i = 2 shows as item 3.
                    if (currentIndex is null) { currentIndex = i + 1; currentName = j.Name; currentFraction = f; }
                    break;
                // Any state other than Queued, Running or Paused counts as finished and contributes a
                // full 1 to the sum.
                default: // Done / Failed / Canceled 皆已結束
                    sum += 1;
                    finished++;
                    break;
            }
        }

        // Each item weighs equally: with 4 items, 2 finished and one at 0.5, Fraction = 2.5 / 4 =
        // 0.625.
        return new QueueRunProgress(jobs.Count, finished, currentIndex, currentName, currentFraction,
            sum / jobs.Count);
    }

    /// <summary>一列佇列項目的快照口徑。<c>Name</c> 為「目前第幾張」要顯示的檔名（可為檔名本身）。</summary>
    public readonly record struct Entry(QueueJobState State, double Progress, string Name);
}
