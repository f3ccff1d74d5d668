using System.Globalization;

namespace Galvilia.Core.Subtitles;

/// <summary>One timed subtitle entry.</summary>
/// <param name="Id">Stable identity, so selection/marks can survive reordering.</param>
/// <param name="Start">Start time in seconds.</param>
/// <param name="End">End time in seconds.</param>
/// <param name="Text">Source/dialogue text. May contain newlines (multi-line cues).</param>
/// <param name="TranslatedText">Working translation text. Editable & savable; null/empty when untranslated.</param>
/// <param name="IsMarked">Manual attention mark (bookmark) — a UI flag only, not a QA issue.</param>
public sealed record SubtitleCue(
    Guid Id,
    double Start,
    double End,
    string Text,
    string? TranslatedText = null,
    bool IsMarked = false)
{
    /// <summary>
    /// Clamped at zero, so a cue whose End precedes Start reports a duration of 0 rather than a
    /// negative value.
    /// </summary>
    public double Duration => Math.Max(0, End - Start);
    /// <summary>
    /// An empty string counts as untranslated, the same as null.
    /// </summary>
    public bool HasTranslation => !string.IsNullOrEmpty(TranslatedText);

    public static SubtitleCue Create(double start, double end, string text,
        string? translatedText = null, bool isMarked = false)
        => new(Guid.NewGuid(), start, end, text, translatedText, isMarked);
}

/// <summary>Grapheme-cluster aware text measurement (CJK safe).</summary>
public static class CueText
{
    /// <summary>
    /// Counts text elements, not UTF-16 chars: "e" plus a combining accent counts as 1, and so does
    /// a surrogate-pair character.
    /// </summary>
    public static int Count(string? text)
        => string.IsNullOrEmpty(text) ? 0 : new StringInfo(text).LengthInTextElements;

    public static string[] Elements(string? text)
    {
        if (string.IsNullOrEmpty(text)) return Array.Empty<string>();
        // Capacity is an upper bound, since no text has more elements than chars.
        var list = new List<string>(text.Length);
        var it = StringInfo.GetTextElementEnumerator(text);
        while (it.MoveNext()) list.Add(it.GetTextElement());
        return list.ToArray();
    }
}

/// <summary>
/// Display-time punctuation handling.
/// IMPORTANT: the underlying file text is NEVER modified. These functions only produce the
/// text shown/saved.
/// </summary>
public static class SubtitlePunctuation
{
    // Terminal punctuation (CJK + Latin).
    private static readonly HashSet<string> Trailing
        = new() { "。", "！", "？", ".", "!", "?", "，", "," };

    private static readonly HashSet<string> All = new()
    {
        "。","，","、","；","：","？","！","…","—","～","·",
        "「","」","『","』","《","》","（","）","【","】","〈","〉","“","”","‘","’",
        ".", ",", ";", ":", "?", "!", "\"", "(", ")", "[", "]", "{", "}",
    };

    public static string HideTrailing(string? text)
    {
        var e = CueText.Elements(text);
        // Strips only one trailing element, so "好！！" becomes "好！". If the text is null, empty or
        // has no trailing mark, the input is returned unchanged, null included.
        return (e.Length > 0 && Trailing.Contains(e[^1])) ? string.Concat(e[..^1]) : text!;
    }

    /// <summary>Remove ALL intra-text punctuation (the user-chosen "hide all" option).</summary>
    public static string StripAll(string? text)
    {
        // Newline is not in the set, so line breaks survive, while removed marks can leave doubled
        // or edge spaces.
        string joined = string.Concat(CueText.Elements(text).Where(e => !All.Contains(e)));
        // Collapses runs of spaces and trims each line, but an emptied line stays an empty line.
        return string.Join("\n", joined.Split('\n')
            .Select(line => string.Join(" ", line.Split(' ', StringSplitOptions.RemoveEmptyEntries))));
    }

    /// <summary>
    /// Unknown display values pass the text through unchanged, null included.
    /// </summary>
    public static string Apply(string? text, PunctuationDisplay display) => display switch
    {
        PunctuationDisplay.HideTrailing => HideTrailing(text),
        PunctuationDisplay.HideAll      => StripAll(text),
        _                               => text!,
    };
}
