namespace Galvilia.App.ViewModels;

/// <summary>Which files of a just-imported batch get selected.</summary>
public static class ImportSelection
{
    /// <summary>
    /// All of them, or with <paramref name="onlyUsable"/> only those not already known to be
    /// unreadable (a failed probe); order is kept.
    /// </summary>
    public static IReadOnlyList<MediaItemViewModel> Pick(IReadOnlyList<MediaItemViewModel> batch, bool onlyUsable)
        => onlyUsable ? [.. batch.Where(i => i.ProbeError is null)] : batch;
}
