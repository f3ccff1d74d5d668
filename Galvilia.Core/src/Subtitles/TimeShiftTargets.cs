/*
 * Lists the time-shift scopes in the order the picker shows them and gives each a localized label,
 * falling back to the enum member's name for any other value.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>平移时间轴的范围在界面上的顺序与文字。</summary>
public static class TimeShiftTargets
{
    /// <summary>
    /// BetweenMarks comes before All here, so this order differs from the enum's declaration order.
    /// </summary>
    public static IReadOnlyList<TimeShiftTarget> All { get; } =
        [TimeShiftTarget.Selected, TimeShiftTarget.CurrentAndAfter, TimeShiftTarget.BetweenMarks, TimeShiftTarget.All];

    public static string DisplayName(TimeShiftTarget target) => target switch
    {
        TimeShiftTarget.Selected => Loc.L("选中的行"),
        TimeShiftTarget.CurrentAndAfter => Loc.L("当前行及之后"),
        TimeShiftTarget.BetweenMarks => Loc.L("两个标记之间"),
        TimeShiftTarget.All => Loc.L("全部字幕"),
        _ => target.ToString(),
    };
}
