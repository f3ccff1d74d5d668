namespace Galvilia.Core.Presentation;

/// <summary>
/// The numbers that decide the convert panel's split and preview sizes, and the arithmetic that
/// turns the panel's available size into column widths, the preview size and the batch list height.
/// </summary>
public sealed class ConvertPanelLayout
{
    /// <summary>Below this the panel uses a single column.</summary>
    public const double TwoColumnMinWidth = 700;

    public const double SettingsMinWidth = 280, SettingsMaxWidth = 340;

    /// <summary>The tallest the preview ever gets.</summary>
    public const double PreviewMaxHeight = 420;
    public const double ColumnSpacing = 20;

    // Height around the video that the preview's height derivation below has to leave room for.
    public const double PreviewChromeHeight = 110;

    /// <summary>
    /// Share of the available height the preview reaches for when one column shows preview and file
    /// settings together.
    /// </summary>
    public const double SingleColumnPreviewShare = 0.42;

    public const double PreviewMinHeight = 90;

    /// <summary>
    /// The narrowest the info area gets, so the transport row's controls stay inside the row.
    /// </summary>
    public const double TransportMinWidth = 360;

    public const double InfoRowHeight = 18;

    public ConvertPanelLayout(double contentWidth, double availableHeight)
    {
        // Negative sizes are clamped to zero, so every width below is non-negative.
        ContentWidth = Math.Max(0, contentWidth);
        AvailableHeight = Math.Max(0, availableHeight);
        IsTwoColumn = ContentWidth >= TwoColumnMinWidth;
        // 40% of the width, clamped to 280–340; e.g. 800 wide gives 320, and 1000 wide gives 340.
        SettingsWidth = Math.Min(SettingsMaxWidth, Math.Max(SettingsMinWidth, ContentWidth * 0.4));
    }

    public double ContentWidth { get; }
    public double AvailableHeight { get; }
    public bool IsTwoColumn { get; }
    public double SettingsWidth { get; }

    public double LeftColumnWidth =>
        Math.Max(0, IsTwoColumn ? ContentWidth - SettingsWidth - ColumnSpacing : ContentWidth);

    /// <summary>
    /// At least TransportMinWidth but never wider than the left column; e.g. a 300 preview in a 500
    /// column gives 360.
    /// </summary>
    public double InfoWidth(double previewWidth) => Math.Min(LeftColumnWidth, Math.Max(previewWidth, TransportMinWidth));

    public (double Width, double Height) PreviewSize(double aspectRatio, double reservedBelow = 0)
    {
        // A non-positive, NaN or infinite ratio falls back to 16:9; the negated test also catches
        // NaN.
        if (!(aspectRatio > 0) || double.IsInfinity(aspectRatio)) aspectRatio = 16.0 / 9.0;
        var width = LeftColumnWidth;

        // The chrome around the video and any height reserved below it in the same column are
        // subtracted before sizing, so the layout owns the subtraction rather than each caller.
        // A single column gives the preview only a share of the available height.
        var maxHeight = IsTwoColumn
            ? AvailableHeight - PreviewChromeHeight
            : AvailableHeight * SingleColumnPreviewShare - PreviewChromeHeight;
        maxHeight -= Math.Max(0, reservedBelow);
        // The clamp raises a too-small budget to 90, so the preview can overflow a short panel
        // rather than vanish.
        var targetHeight = Math.Clamp(maxHeight, PreviewMinHeight, PreviewMaxHeight);
        if (width <= 0) return (0, 0);
        // Width-limited previews shrink height to keep the ratio; e.g. a 400 column at 16:9 gives
        // 400×225 even when 420 is allowed.
        var previewWidth = Math.Min(width, targetHeight * aspectRatio);
        return (previewWidth, previewWidth / aspectRatio);
    }

    /// <summary>
    /// The extra height the detailed info rows need beyond the simple one-line caption's slot.
    /// </summary>
    public static double DetailedInfoExtraHeight(int rows) =>
        Math.Max(0, rows * InfoRowHeight - SimpleInfoHeight);

    // ----- the batch list: header + a capped number of rows, scroll after ----------

    public const double BatchListHeaderHeight = 26;
    public const double BatchListRowHeight = 42;
    public const double BatchListMaxHeightTwoColumn = 240;
    public const double BatchListMaxHeightSingleColumn = 140;

    /// <summary>
    /// No list for a single file; otherwise header plus rows, capped by the column layout.
    /// </summary>
    public double BatchListHeight(int rows) => rows <= 1
        ? 0
        : Math.Min(IsTwoColumn ? BatchListMaxHeightTwoColumn : BatchListMaxHeightSingleColumn,
            BatchListHeaderHeight + rows * BatchListRowHeight);

    /// <summary>The height of the simple info caption below the preview.</summary>
    public const double SimpleInfoHeight = 36;
}
