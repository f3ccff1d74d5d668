using System.Globalization;

namespace Galvilia.Core.LocalAI;

/// HY-MT2's required chat template (https://huggingface.co/tencent/HY-MT2-1.8B).
public static class HyMT2Prompt
{
    /// <summary>
    /// These markers must match the model's template character for character, including the
    /// full-width bars and the ▁ signs. They also serve as stop markers.
    /// </summary>
    public const string Bos = "<｜hy_begin▁of▁sentence｜>";
    public const string User = "<｜hy_User｜>";
    public const string Assistant = "<｜hy_Assistant｜>";
    public const string Delimiter = "|||";

    /// A prompt asking for `text` in the language `targetCode` names, or `null` for a code not in
    /// `LanguageNames`.
    public static string? Single(string text, string targetCode)
    {
        if (!LanguageNames.TryGetValue(targetCode, out var targetName)) return null;
        return Bos + User +
               $"将以下文本翻译为{targetName}，注意只需要输出翻译后的结果，不要额外解释：\n\n" +
               text +
               Assistant;
    }

    /// A prompt asking for `count` segments, joined by `Delimiter`, translated in one go.
    public static string? Merged(string joined, string targetCode, int count)
    {
        // Returns null for an unknown code, like Single. Nothing here checks that the reply holds
        // count segments.
        if (!LanguageNames.TryGetValue(targetCode, out var targetName)) return null;
        return Bos + User +
               $"将以下文本翻译为{targetName}，文本用 {Delimiter} 分成了 {count} 段，请逐段翻译并用 {Delimiter} 把 {count} 段译文连起来，段数必须是 {count}，" +
               $"注意只需要输出翻译后的结果，不要额外解释：\n\n" +
               joined +
               Assistant;
    }

    /// Marks the model may carry to the front of a translation.
    const string CarriedPunct = ",;:!?，；、：。！？";

    /// Removes leading marks the model carried into `translation`, unless `source` itself opens with
    /// punctuation. An ellipsis "..." and a point before a digit are left alone. Returns the adjusted
    /// text and whether anything was removed. A translation made up entirely of those characters is
    /// returned unchanged.
    public static (string stripped, bool changed) StripCarriedPunctuation(
        string source, string translation)
    {
        if (translation == null || string.IsNullOrWhiteSpace(source))
            return (translation, false);

        // Source is not blank, so index 0 exists after TrimStart.
        var sourceStart = source.TrimStart()[0];
        // When the source itself opens with a mark, a leading mark in the translation may be
        // genuine, so it is kept.
        if (IsPunctuation(sourceStart) || CarriedPunct.Contains(sourceStart))
            return (translation, false);

        var i = 0;
        var length = translation.Length;
        while (i < length)
        {
            var ch = translation[i];
            // Example: "，你好" becomes "你好" and changed is true. "...wait" and ".5 m" are left
            // unchanged.
            if (char.IsWhiteSpace(ch) || CarriedPunct.Contains(ch))
                i++;
            else if (ch == '.' && !translation.AsSpan(i).StartsWith("..") &&
                     (i + 1 >= length || !char.IsDigit(translation[i + 1])))
                i++;
            else
                break;
        }

        // Only whitespace was skipped, so nothing counts as removed.
        if (i == 0 || string.IsNullOrWhiteSpace(translation[..i]))
            return (translation, false);

        var stripped = translation[i..];
        // A translation made only of marks is kept rather than emptied.
        return string.IsNullOrWhiteSpace(stripped) ? (translation, false) : (stripped, true);
    }

    /// Punctuation by Unicode category.
    static bool IsPunctuation(char c) => char.GetUnicodeCategory(c) switch
    {
        UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation or
        UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation or
        UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation or
        UnicodeCategory.OtherPunctuation => true,
        _ => false,
    };

    public static string StripStops(string output)
    {
        var trimmed = output;
        // Cuts in turn, so the result ends before the earliest occurrence of any marker, whatever
        // the list order.
        foreach (var marker in StopStrings)
        {
            // `Ordinal`: the markers must never meet culture-sensitive comparison.
            var index = trimmed.IndexOf(marker, StringComparison.Ordinal);
            if (index >= 0) trimmed = trimmed[..index];
        }

        return trimmed.Trim();
    }

    public static IReadOnlyList<string> StopStrings { get; } = new[]
    {
        "<｜hy_place▁holder▁no▁2｜>", User, Bos,
    };

    /// <summary>
    /// Lookups are exact and case-sensitive: "zh-cn" is not found, and the prompt builders return
    /// null for it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LanguageNames { get; } =
        new Dictionary<string, string>
        {
            ["zh"] = "简体中文",
            ["zh-CN"] = "简体中文",
            ["zh-TW"] = "繁体中文",
            ["en"] = "英语",
            ["ja"] = "日语",
            ["ko"] = "韩语",
            ["es"] = "西班牙语",
            ["fr"] = "法语",
            ["de"] = "德语",
            ["ru"] = "俄语",
            ["it"] = "意大利语",
            ["th"] = "泰语",
            ["sv"] = "瑞典语",
            ["pt"] = "葡萄牙语",
            ["vi"] = "越南语",
            ["ar"] = "阿拉伯语",
            ["tr"] = "土耳其语",
            ["pl"] = "波兰语",
            ["nl"] = "荷兰语",
        };
}
