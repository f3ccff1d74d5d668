/*
 * Splits a cue's text into trimmed, non-empty lines and shares its duration among them by word
 * count. CanSplit allows the split only with at least two lines, enough total time, a translated
 * line count that matches when given, and no piece shorter than the minimum.
 */
namespace Galvilia.Core.Subtitles;

public static class ManualSplit
{
    public const double MinimumTotalDuration = 0.5;
    public const double MinimumPieceDuration = 0.3;

    public static IReadOnlyList<string> Lines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Trim(' ', '\t')).Where(l => l.Length > 0).ToList();

    public static IReadOnlyList<double> Durations(double totalDuration, IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return Array.Empty<double>();
        var weights = lines.Select(Weight).ToList();
        int totalWeight = weights.Sum();
        if (totalWeight <= 0) return Array.Empty<double>();
        // Each piece gets a share by weight: 3.0 seconds over weights 1 and 2 gives 1.0 and 2.0.
        return weights.Select(w => totalDuration * w / totalWeight).ToList();
    }

    /// <summary>
    /// Words are runs between spaces, so a line without spaces still weighs 1.
    /// </summary>
    public static int Weight(string line) => Math.Max(1, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);

    public static bool CanSplit(double totalDuration, IReadOnlyList<string> lines,
        IReadOnlyList<string>? translatedLines)
    {
        if (lines.Count < 2 || totalDuration < MinimumTotalDuration) return false;
        if (translatedLines != null && translatedLines.Count != lines.Count) return false;
        var durations = Durations(totalDuration, lines);
        return durations.Count > 0 && durations.Min() >= MinimumPieceDuration;
    }
}
