namespace Galvilia.Core.Subtitles;

/// <summary>
/// The pixel width of each fixed column in one subtitle cue row — number, time, the two metadata
/// columns and the action buttons — so the row and the header above it stay lined up. The
/// widths can be compressed to fit a narrower space.
/// </summary>
public readonly record struct SubtitleColumnWidths
{
    // The clamp range for each column.
    public const double TimeMin = 72, TimeMax = 260;
    public const double MetaMin = 60, MetaMax = 180;
    public const double ActionMin = 120, ActionMax = 216;

    /// <summary>The narrowest the action column is folded to once nothing else gives way.</summary>
    public const double ActionSqueezeMin = 76;

    /// <summary>
    /// What the content has to keep before the fixed columns give way.
    /// </summary>
    public const double ContentMinWidth = 140;

    public double Time { get; init; } = 150;
    /// <summary>
    /// The metadata columns start at 72, which lies inside their own 60–180 range.
    /// </summary>
    public double CharCount { get; init; } = TimeMin;
    public double CharsPerSecond { get; init; } = TimeMin;
    public double Action { get; init; } = 160;
    public bool ShowsMetaColumns { get; init; } = true;

    public SubtitleColumnWidths() { }

    public static double ClampTime(double v) => Math.Clamp(v, TimeMin, TimeMax);

    public static double ClampMeta(double v) => Math.Clamp(v, MetaMin, MetaMax);

    public static double ClampAction(double v) => Math.Clamp(v, ActionMin, ActionMax);

    /// <summary>The fixed columns' total width, with their gaps and dividers.</summary>
    public double FixedWidth
    {
        get
        {
            // Action loses one Spacing. With the defaults: 32 + 150 + 72 + 72 + (160 − 10) = 476,
            // plus 5 × 21 = 105, giving 581.
            var widths = SubtitleCueColumns.Number + Time
                + (ShowsMetaColumns ? CharCount + CharsPerSecond : 0)
                + (Action - SubtitleCueColumns.Spacing);
            // The columns are number, time, the two metadata columns and action; the metadata ones
            // drop out when hidden.
            var columns = ShowsMetaColumns ? 5 : 3;
            return widths + columns * (2 * SubtitleCueColumns.Spacing + SubtitleCueColumns.DividerWidth);
        }
    }

    /// <summary>
    /// The same arrangement, compressed to fit <paramref name="available"/>: the metadata
    /// columns give way first, then the action column, then the time column. If that still
    /// doesn't fit, the metadata columns are hidden and the action column may fold down to
    /// <see cref="ActionSqueezeMin"/>.
    /// </summary>
    public SubtitleColumnWidths Compressed(double available)
    {
        // The negated test also catches NaN, so zero, negative or NaN widths leave the arrangement
        // untouched.
        if (!(available > 0)) return this;

        var widths = Squeezed(available, foldAction: false);
        if (widths.Fits(available)) return widths;

        // The second pass starts again from the original widths, not from the first pass's result.
        return (this with { ShowsMetaColumns = false }).Squeezed(available, foldAction: true);
    }

    private bool Fits(double available) => FixedWidth + ContentMinWidth <= available;

    private SubtitleColumnWidths Squeezed(double available, bool foldAction)
    {
        var widths = this;
        double Deficit() => widths.FixedWidth + ContentMinWidth - available;

        // Each step takes only the current deficit, stops at that column's minimum and then
        // rechecks, so columns later in the order keep their width whenever possible.
        if (Deficit() <= 0) return widths;

        if (widths.ShowsMetaColumns)
        {
            // Chars-per-second gives way before the character count.
            widths = widths with { CharsPerSecond = Math.Max(MetaMin, widths.CharsPerSecond - Deficit()) };
            if (Deficit() <= 0) return widths;

            widths = widths with { CharCount = Math.Max(MetaMin, widths.CharCount - Deficit()) };
            if (Deficit() <= 0) return widths;
        }

        widths = widths with { Action = Math.Max(ActionMin, widths.Action - Deficit()) };
        if (Deficit() <= 0) return widths;

        widths = widths with { Time = Math.Max(TimeMin, widths.Time - Deficit()) };
        // Without folding, the result may still be too wide; Compressed then retries with the
        // metadata columns hidden.
        if (!foldAction || Deficit() <= 0) return widths;

        // Even folded to 76, the row can still overflow; nothing else gives way after this.
        widths = widths with { Action = Math.Max(ActionSqueezeMin, widths.Action - Deficit()) };
        return widths;
    }
}
