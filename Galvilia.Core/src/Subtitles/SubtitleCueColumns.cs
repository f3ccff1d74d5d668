namespace Galvilia.Core.Subtitles;

/// <summary>
/// The fixed horizontal metrics of one subtitle cue row.
/// </summary>
public static class SubtitleCueColumns
{
    /// <summary>The gap between every neighbouring column.</summary>
    public const double Spacing = 10;

    /// <summary>The row's leading number column.</summary>
    public const double Number = 32;

    /// <summary>One icon action button.</summary>
    public const double ActionButton = 22;

    /// <summary>One vertical divider between neighbouring columns.</summary>
    public const double DividerWidth = 1;

    /// <summary>The number of buttons in the action column.</summary>
    public const int ActionButtons = 5;

    /// <summary>
    /// The gap between the action buttons implied by an action-column <paramref name="action"/>
    /// width, clamped at zero: minus the inset padding (5 px each end) and the 110 px of
    /// <see cref="ActionButtons"/> buttons, averaged over the <c>ActionButtons - 1</c> gaps
    /// between the buttons.
    /// </summary>
    public static double ActionButtonSpacing(double action)
    {
        // The 10 is the two 5 px insets, and 110 is five 22 px buttons. Example: 160 gives (160 −
        // 10 − 110) / 4 = 10. At ActionMin (120) and below, the gap clamps to 0.
        return Math.Max(0, (action - Spacing - 110) / (ActionButtons - 1));
    }
}
