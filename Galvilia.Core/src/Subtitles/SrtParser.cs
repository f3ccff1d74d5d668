using System.Globalization;
using Galvilia.Core.Localization;
using System.Text;

namespace Galvilia.Core.Subtitles;

/// <summary>An SRT cue: absolute start/end in seconds and its caption text.</summary>
public readonly record struct SrtCue(double Start, double End, string Text);

/// <summary>Thrown by <see cref="SrtParser.Parse"/> when the text contains no usable cue.
/// Carries a lazy <see cref="Localization.LocText"/> reason plus a raw technical detail
/// (e.g. the sample of unparseable blocks).</summary>
public sealed class SrtParseException(Func<string> reason, string? detail = null) : Exception(reason())
{
    public Localization.LocText Reason { get; } = Localization.LocText.Of(reason);
    public string? Detail { get; } = detail;
}

/// <summary>
/// Parses and serializes SubRip (.srt) text.
/// </summary>
public static class SrtParser
{
    /// <summary>Wording used when a file has no usable cue, localized on each access.</summary>
    public static string EmptyMessage => Loc.L("文件里没有可用的字幕内容");

    public static IReadOnlyList<SrtCue> Parse(string text)
    {
        // A leading BOM is stripped, and every line ending becomes "\n", before blocks are split
        // on blank lines.
        var normalized = (text ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (normalized.Length == 0)
            throw new SrtParseException(() => EmptyMessage, Loc.L("文件是空的，或者只有空白字符。"));
        // A line holding only spaces does not separate blocks. Such a block still parses, because
        // blank body lines are filtered out later.
        var blocks = normalized.Split("\n\n");
        var cues = new List<SrtCue>();
        var skipped = new List<string>();
        for (int bi = 0; bi < blocks.Length; bi++)
        {
            var block = blocks[bi];
            if (block.Trim().Length == 0) continue;
            var lines = block.Split('\n');
            int i = 0;
            // The first line is skipped only when it has no "-->", so a block that starts with its
            // time line also parses.
            if (i < lines.Length && !lines[i].Contains("-->")) i++; // optional index line
            if (i >= lines.Length || ParseTimeRange(lines[i]) is not (double start, double end))
            {
                skipped.Add(Loc.Lf("第 {0} 块：{1}", bi + 1, Preview(block)));
                continue;
            }
            i++;
            var body = string.Join('\n', lines.Skip(i).Where(l => l.Trim().Length > 0));
            // A block with a valid time line but no text is dropped without being listed among the
            // skipped blocks.
            if (body.Length != 0) cues.Add(new SrtCue(start, end, body));
        }
        if (cues.Count == 0)
        {
            throw new SrtParseException(() => EmptyMessage,
                Loc.L("没有找到形如「00:00:01,000 --> 00:00:02,000」的时间行，或时间行下面没有文字。") +
                (skipped.Count > 0 ? "\n" + string.Join('\n', skipped.Take(5)) : ""));
        }
        // Cues are sorted by start time, since input numbering and order are not trusted.
        return cues.OrderBy(c => c.Start).ToList();
    }

    /// <summary>A block flattened to one line, clamped to 60 characters for the error message.</summary>
    private static string Preview(string block)
    {
        var flat = block.Replace('\n', ' ').Trim();
        return flat.Length <= 60 ? flat : flat[..60] + "…";
    }

    /// <summary>Parses "00:00:01,000 --> 00:00:02,500" into start/end; null when malformed.</summary>
    private static (double Start, double End)? ParseTimeRange(string line)
    {
        var parts = line.Split("-->");
        if (parts.Length != 2) return null;
        var start = ParseTimestamp(parts[0]);
        // Only the end time can carry cue settings, so only that side is cut at the first space or
        // tab.
        var end = ParseTimestamp(FirstToken(parts[1]));
        return start is double s && end is double e ? (s, e) : null;
    }

    /// <summary>End times may carry cue settings after a space ("00:01.000 line:90%").</summary>
    private static string FirstToken(string raw)
    {
        var trimmed = raw.Trim();
        var cut = trimmed.IndexOfAny([' ', '\t']);
        return cut >= 0 ? trimmed[..cut] : trimmed;
    }

    /// <summary>"hh:mm:ss,mmm" or "hh:mm:ss.mmm"; null when unparseable.</summary>
    private static double? ParseTimestamp(string raw)
    {
        // Exactly three colon parts are required. The "mm:ss.mmm" form is rejected.
        var parts = raw.Trim().Replace(',', '.').Split(':');
        if (parts.Length != 3) return null;
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) return null;
        var total = h * 3600 + m * 60 + s;
        return double.IsFinite(total) ? total : null;
    }

    /// <summary>
    /// Serializes cues as SRT text ("\n" line endings). A cue whose position is in
    /// <paramref name="markedIndices"/> gets "00" appended to its number (cue 45 → "4500").
    /// </summary>
    public static string Serialize(IEnumerable<SrtCue> cues, IReadOnlySet<int>? markedIndices = null)
    {
        var sb = new StringBuilder();
        int i = 0;
        foreach (var cue in cues)
        {
            if (i > 0) sb.Append('\n');
            // The mark is keyed on position in the output, not on any index read at parse time.
            var number = markedIndices != null && markedIndices.Contains(i)
                ? $"{i + 1}00" : $"{i + 1}";
            sb.Append(number).Append('\n')
              .Append(Timestamp(cue.Start)).Append(" --> ").Append(Timestamp(cue.End)).Append('\n')
              .Append(cue.Text).Append('\n');
            i++;
        }
        return sb.ToString();
    }

    public static string Timestamp(double seconds)
    {
        // The value is rounded to whole milliseconds before splitting into fields, so 1.9995 s
        // becomes 00:00:02,000. Negative and non-finite values become zero.
        long total = (long)Math.Round((double.IsFinite(seconds) ? Math.Max(0, seconds) : 0) * 1000, MidpointRounding.AwayFromZero);
        long ms = total % 1000;
        long s = (total / 1000) % 60;
        long m = (total / 60000) % 60;
        // Hours are not wrapped, so 100 h or more prints three digits.
        long h = total / 3_600_000;
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }
}
