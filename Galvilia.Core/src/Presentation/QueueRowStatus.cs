using Galvilia.Core.Media;

namespace Galvilia.Core.Presentation;

/// <summary>徽章語意色（token 語意，不綁 GUI 色值）。</summary>
public enum BadgeTint
{
    /// <summary>
    /// Muted is the neutral tint, used where no ok, warning or error meaning applies.
    /// </summary>
    Muted,
    Ok,
    Warning,
    Error,
}

/// <summary>狀態列的一個徽章；<see cref="Help"/> 為 hover 長工具提示（null＝無）。</summary>
public sealed record RowBadge(string Text, BadgeTint Tint, string? Help);

/// <summary>
/// 佇列項目的綠／黃／紅評估結果（<see cref="RowCheckRules.Evaluate"/>）。
/// <c>Badges</c> 為狀態列的徽章內容；<c>IsEnqueueable</c> 表示可否入列。
/// 徽章語意：Text＝短標籤，Tint＝語意色 token，Help＝hover 長解釋（null＝無 tooltip）。
/// </summary>
public sealed record RowCheck(bool IsEnqueueable, IReadOnlyList<RowBadge> Badges)
{
    /// <summary>
    /// These extras sit outside the positional record, so they default to null, 0 and false unless
    /// set with an initializer.
    /// </summary>
    public string? Extension { get; init; }
    public long OriginalBytes { get; init; }
    /// <summary>預估轉換後大小（黃燈第 2 顆徽章）。</summary>
    public long ProjectedBytes { get; init; }
    /// <summary>
    /// IsRisky is its own flag, separate from IsEnqueueable.
    /// </summary>
    public bool IsRisky { get; init; }
}
