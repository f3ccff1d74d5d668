using System.Globalization;
using System.Text;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// A fast, offline sentence splitter. Merges ASR fragments into sentence units and splits long
/// cues, interpolating timings in proportion to character counts.
/// </summary>
public static class SentenceSplitter
{
    /// <summary>How cues are grouped. <see cref="Original"/> keeps the merged units unchanged;
    /// <see cref="Sentence"/> also splits them at clause punctuation; <see cref="All"/> additionally
    /// caps each cue at <see cref="ShortTierMaxChars"/> unless another limit is given.</summary>
    public enum Tier { Original, Sentence, All }

    /// <summary>
    /// Default cap for SmartResplit; a piece is resplit once it reaches this many characters, not
    /// only when it exceeds it.
    /// </summary>
    public const int DefaultTargetMaxChars = 90;

    /// <summary>
    /// Bounds enforced by ClampTargetMaxChars; TargetMaxCharsStep is not used anywhere in this
    /// class.
    /// </summary>
    public const int MinTargetMaxChars = 10;
    public const int MaxTargetMaxChars = 200;
    public const int TargetMaxCharsStep = 5;

    /// <summary>
    /// Matched against whole text elements from CueText.Elements, so each entry must be a single
    /// element, not a substring.
    /// </summary>
    private static readonly HashSet<string> SentenceEnders = new() { "。", "！", "？", ".", "!", "?" };
    private static readonly HashSet<string> ClauseBreaks = new() { "，", ",", "；", ";" };
    /// <summary>
    /// Compared after TrimPunctuation and lowercasing, so "But," and "because." still match.
    /// </summary>
    private static readonly HashSet<string> Connectors = new()
    {
        "because", "but", "and", "so", "since", "although", "though", "while", "when", "if", "unless", "until",
        "after", "before", "as", "which", "who", "where", "however", "therefore", "meanwhile", "whereas", "yet",
    };

    public static int ClampTargetMaxChars(int value) =>
        Math.Clamp(value, MinTargetMaxChars, MaxTargetMaxChars);

    /// <summary>Max combined duration of a merged unit (seconds).</summary>
    public const double MaxMergedSeconds = 7.0;
    /// <summary>Max pause between fragments bridged inside one unit. Longer pauses keep cues
    /// separate.</summary>
    public const double MaxMergeGapSeconds = 1.0;
    /// <summary>
    /// A unit is flushed before it would take a fifth fragment, even if no sentence ender has been
    /// seen yet.
    /// </summary>
    public const int MaxMergedSegments = 4;

    /// <summary>
    /// Used only when the tier is All and the caller gave no maxCharsPerCue.
    /// </summary>
    public const int ShortTierMaxChars = 16;

    /// <summary>
    /// Each trimmed, non-empty text is checked against the one after it, so "2." followed by "5" is
    /// not counted as an ending. Empty or blank input gives false.
    /// </summary>
    public static bool HasAnySentenceEnder(IEnumerable<string> texts) =>
        texts.Select(t => t.Trim()).Where(t => t.Length > 0).ToList() is { Count: > 0 } list &&
        list.Where((t, i) => SegmentEndsSentence(t, i + 1 < list.Count ? list[i + 1] : null)).Any();

    /// <summary>Whether a line ends a sentence. "." after a digit with a digit following is a
    /// decimal point ("2.5"), not punctuation.</summary>
    private static bool SegmentEndsSentence(string text, string? next)
    {
        var elements = CueText.Elements(text.Trim());
        if (elements.Length == 0 || !SentenceEnders.Contains(elements[^1])) return false;
        // Any ender other than ".", or a "." not preceded by a digit, ends the sentence without
        // looking ahead.
        if (elements[^1] != "." || elements.Length < 2 || !IsDigit(elements[^2])) return true;
        var following = next == null ? Array.Empty<string>() : CueText.Elements(next.Trim());
        // "2." at the end of the last fragment, or before non-digit text, still counts as an
        // ending. "2." followed by "5..." does not.
        return following.Length == 0 || !IsDigit(following[0]);
    }

    private static bool IsDigit(string element) => element.Length == 1 && char.IsAsciiDigit(element[0]);

    /// <summary>True if the text ends with one of the sentence-ending characters (.。！？!?).</summary>
    public static bool EndsWithSentenceEnder(string text)
    {
        var elements = CueText.Elements(text);
        return elements.Length > 0 && SentenceEnders.Contains(elements[^1]);
    }

    /// <summary>
    /// Turns raw ASR segments into cues.
    ///
    ///   tier=Original — keep the (merged) units as they are, with their ASR timings.
    ///   tier=Sentence — also split each unit at clause punctuation, interpolating timings.
    ///   tier=All — like Sentence, and cap each cue at <c>maxCharsPerCue</c> (default 16) by
    ///     splitting oversized ones by length.
    /// A given <c>maxCharsPerCue</c> caps cue length in every tier.
    /// </summary>
    /// <param name="mergeSentences">When false, consecutive fragments are never merged — every
    /// non-empty fragment stays its own cue.</param>
    public static IReadOnlyList<SrtCue> Split(
        IReadOnlyList<SrtCue> segments, Tier tier, int? maxCharsPerCue = null, bool mergeSentences = true)
    {
        // When merging is off, fragments are not trimmed here, but whitespace-only ones still pass
        // the filter and stay as cues.
        var merged = mergeSentences
            ? MergeIntoSentences(segments)
            : segments.Where(s => s.Text.Length > 0).ToList();
        IReadOnlyList<SrtCue> result = tier == Tier.Original
            ? merged
            : merged.SelectMany(s => SplitOne(s, ClauseBreaks)).ToList();
        // An explicit limit applies in every tier. A limit of zero or less turns the length cap
        // off, even for All.
        var limit = maxCharsPerCue ?? (tier == Tier.All ? ShortTierMaxChars : (int?)null);
        if (limit is > 0)
            result = result.SelectMany(s => ForceSplitByLength(s, limit.Value)).ToList();
        return result;
    }

    /// <summary>Merges consecutive fragments into units that end at a sentence ender, within the
    /// segment-count, duration and gap limits.</summary>
    private static List<SrtCue> MergeIntoSentences(IReadOnlyList<SrtCue> segments)
    {
        // Trimming happens first so that a blank fragment neither joins a group nor breaks one up.
        var all = segments.Select(s => s with { Text = s.Text.Trim() }).Where(s => s.Text.Length > 0).ToList();
        var result = new List<SrtCue>();
        var group = new List<SrtCue>();

        void Flush()
        {
            if (group.Count == 0) return;
            // The unit spans from the first fragment's start to the last fragment's end, and
            // fragments are joined with a single space.
            result.Add(new SrtCue(group[0].Start, group[^1].End, string.Join(" ", group.Select(s => s.Text))));
            group.Clear();
        }

        for (int i = 0; i < all.Count; i++)
        {
            var seg = all[i];
            if (group.Count > 0)
            {
                // All three limits are checked against the incoming fragment. Duration is measured
                // from the group's first start to this fragment's end, so 0.0 to 7.2 fails the 7 s
                // cap.
                var withinLimits = group.Count < MaxMergedSegments &&
                                   seg.End - group[0].Start <= MaxMergedSeconds &&
                                   seg.Start - group[^1].End <= MaxMergeGapSeconds;
                if (!withinLimits) Flush();
            }
            group.Add(seg);

            // The next fragment is passed in so that a trailing "2." before "5 km" keeps the group
            // open.
            bool endsSentence = SegmentEndsSentence(seg.Text, i + 1 < all.Count ? all[i + 1].Text : null);
            if (endsSentence) Flush();
        }
        // A trailing group with no sentence ender is still emitted.
        Flush();
        return result;
    }

    // -- Sentence pass: split a cue after each boundary character.

    private static IReadOnlyList<SrtCue> SplitOne(SrtCue segment, HashSet<string> boundary)
    {
        var pieces = new List<string>();
        var cur = new StringBuilder();
        foreach (var ch in CueText.Elements(segment.Text))
        {
            cur.Append(ch);
            if (boundary.Contains(ch))
            {
                pieces.Add(cur.ToString());
                cur.Clear();
            }
        }
        // Text after the last boundary is kept only when it is not blank, so "a, b," gives two
        // pieces, not three.
        if (!string.IsNullOrWhiteSpace(cur.ToString()))
            pieces.Add(cur.ToString());

        pieces = pieces.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        // If there is no boundary, or only one non-empty piece, the original cue is returned with
        // its timing unchanged.
        return pieces.Count <= 1 ? new[] { segment } : Interpolate(pieces, segment);
    }

    /// <summary>Splits a fragment of at least <paramref name="targetMaxChars"/> characters at the
    /// most central connector word, else at the middle word, else near the middle character, and
    /// re-splits pieces that are still too long. Timings are interpolated.</summary>
    public static IReadOnlyList<SrtCue> SmartResplit(SrtCue fragment, int targetMaxChars = DefaultTargetMaxChars)
    {
        var fragmentLength = CueText.Count(fragment.Text);
        // Only fragments of at least targetMaxChars are split, so one exactly at the limit is
        // still split.
        if (fragmentLength < targetMaxChars) return new[] { fragment };

        var words = fragment.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IReadOnlyList<SrtCue>? split;
        if (BestConnectorSplit(words) is int cut)
        {
            split = Interpolate(
                new[] { string.Join(' ', words[..cut]), string.Join(' ', words[cut..]) },
                fragment);
        }
        else
        {
            split = BalancedWordSplit(fragment, words) ?? BalancedCharacterSplit(fragment);
        }
        if (split is null) return new[] { fragment };
        var refined = new List<SrtCue>();
        foreach (var cue in split)
        {
            var count = CueText.Count(cue.Text);
            // Recursion needs the piece to be strictly shorter than its parent. This stops an
            // endless loop when a split does not reduce the length.
            if (count >= targetMaxChars && count < fragmentLength)
                refined.AddRange(SmartResplit(cue, targetMaxChars));
            else
                refined.Add(cue);
        }
        return refined;
    }

    /// <summary>Spaced scripts usually have a natural logical connector; use the most central one.</summary>
    private static int? BestConnectorSplit(string[] words)
    {
        // Each side must hold at least three words, so fewer than three words can never qualify.
        if (words.Length < 3) return null;
        int? best = null;
        int bestImbalance = int.MaxValue;
        // The first and last words are never cut points.
        for (int i = 1; i < words.Length - 1; i++)
        {
            var key = TrimPunctuation(words[i]).ToLowerInvariant();
            if (!Connectors.Contains(key)) continue;
            int left = i, right = words.Length - i;
            // Each side needs at least three words and at least a quarter of the total. For 20
            // words, a connector at index 4 is rejected because 4 < 5.
            if (left < 3 || right < 3 || left < words.Length / 4 || right < words.Length / 4) continue;
            int imbalance = Math.Abs(left - right);
            // Strict "<" keeps the earliest connector when imbalance ties.
            if (imbalance < bestImbalance)
            {
                bestImbalance = imbalance;
                best = i;
            }
        }
        return best;
    }

    private static string TrimPunctuation(string word)
    {
        int start = 0, end = word.Length;
        while (start < end && IsPunctuation(word, start)) start++;
        while (end > start && IsPunctuation(word, end - 1)) end--;
        return word[start..end];
    }

    /// <summary>
    /// Letters, digits and symbols are not trimmed. Only Unicode punctuation categories are.
    /// </summary>
    private static bool IsPunctuation(string s, int i) => CharUnicodeInfo.GetUnicodeCategory(s, i) is
        UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation or
        UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation or
        UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation;

    private static IReadOnlyList<SrtCue>? BalancedWordSplit(SrtCue fragment, string[] words)
    {
        if (words.Length < 4) return null;
        // The first part gets half the words, rounded down, and each side keeps at least two. For
        // 5 words this gives 2 | 3.
        int firstWords = Math.Max(2, Math.Min(words.Length - 2, words.Length / 2));
        return Interpolate(
            new[] { string.Join(' ', words[..firstWords]), string.Join(' ', words[firstWords..]) },
            fragment);
    }

    private static IReadOnlyList<SrtCue>? BalancedCharacterSplit(SrtCue fragment)
    {
        var chars = CueText.Elements(fragment.Text);
        if (chars.Length < 4) return null;
        int mid = chars.Length / 2;
        int window = Math.Max(1, chars.Length / 4);
        // The search window is mid ± a quarter of the length, kept off both ends. For 12 elements,
        // mid is 6, window is 3, and indices 3 to 8 are searched.
        int lower = Math.Max(1, mid - window), upper = Math.Min(chars.Length - 1, mid + window);
        int? Nearest(Func<string, bool> predicate)
        {
            int? found = null;
            for (int index = lower; index < upper; index++)
            {
                if (!predicate(chars[index])) continue;
                if (found == null || Math.Abs(index - mid) < Math.Abs(found.Value - mid)) found = index;
            }
            // The cut goes after the matched element, so a comma or space stays with the first
            // piece. Ties keep the lower index.
            return found == null ? null : found.Value + 1;
        }
        if (lower >= upper) return null;
        // A clause break is preferred, then a space. Otherwise the text is cut exactly at mid.
        int cut = Nearest(ClauseBreaks.Contains) ?? Nearest(c => c == " ") ?? mid;
        if (cut <= 0 || cut >= chars.Length) return null;
        string first = string.Concat(chars[..cut]).Trim(' ');
        string second = string.Concat(chars[cut..]).Trim(' ');
        if (first.Length == 0 || second.Length == 0) return null;
        return Interpolate(new[] { first, second }, fragment);
    }

    /// <summary>Hard wrap for text longer than <paramref name="maxChars"/>: breaks at the last space
    /// before the limit (mid-word when there is none), doesn't leave a space at the head of a piece,
    /// and interpolates timing by character count (proportional).</summary>
    public static IReadOnlyList<SrtCue> ForceSplitByLength(SrtCue fragment, int maxChars)
    {
        // Text at exactly maxChars is not split. That matches the "longer than" rule, not
        // SmartResplit's "at least".
        if (maxChars <= 0 || CueText.Count(fragment.Text) <= maxChars) return new[] { fragment };
        var pieces = new List<string>();
        var buf = new List<string>();
        int? lastSpace = null;
        foreach (var ch in CueText.Elements(fragment.Text))
        {
            buf.Add(ch);
            // The index of the last space in the buffer is kept so the break can drop that space.
            if (ch == " ") lastSpace = buf.Count - 1;
            if (buf.Count >= maxChars)
            {
                // k > 0 guards against a leading space, which would give an empty head, so the
                // text is cut mid-word instead.
                if (lastSpace is int k && k > 0)
                {
                    pieces.Add(string.Concat(buf.Take(k)));
                    // Text after the space carries over into the next piece. The buffer may then
                    // be shorter than maxChars, and lastSpace resets because its index no longer
                    // applies.
                    buf = buf.Skip(k + 1).ToList();
                }
                else
                {
                    pieces.Add(string.Concat(buf));
                    buf = [];
                }
                lastSpace = null;
            }
        }
        if (!string.IsNullOrWhiteSpace(string.Concat(buf))) pieces.Add(string.Concat(buf));
        pieces = pieces.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        return pieces.Count <= 1 ? new[] { fragment } : Interpolate(pieces, fragment);
    }

    /// <summary>Allocate the original span across <paramref name="pieces"/> in proportion to their
    /// character counts.</summary>
    public static IReadOnlyList<SrtCue> Interpolate(IReadOnlyList<string> pieces, SrtCue segment)
    {
        var total = pieces.Sum(CueText.Count);
        // If every piece has zero characters, there is nothing to divide by, and the segment is
        // returned unchanged.
        if (total <= 0) return new[] { segment };
        double span = segment.End - segment.Start;
        double t = segment.Start;
        var result = new List<SrtCue>(pieces.Count);
        for (int i = 0; i < pieces.Count; i++)
        {
            // The last piece ends exactly at segment.End so rounding cannot leave a gap. For
            // pieces of 3 and 7 characters over 0–10 s, the cuts are 0–3 and 3–10.
            double end = i == pieces.Count - 1 ? segment.End : Math.Min(segment.End, t + span * CueText.Count(pieces[i]) / total);
            // Max keeps End ≥ Start even when the source span is negative.
            result.Add(new SrtCue(t, Math.Max(t, end), pieces[i]));
            t = end;
        }
        return result;
    }
}
