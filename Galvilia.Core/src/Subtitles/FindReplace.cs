using System.Text.RegularExpressions;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>查找替换的文本匹配：可选区分大小写、全字匹配；查找词按字面匹配，不是正则。</summary>
public static class FindReplaceText
{
    public static bool Contains(string text, string query, bool caseSensitive, bool wholeWord)
        => !string.IsNullOrEmpty(query) && Pattern(query, caseSensitive, wholeWord).IsMatch(text);

    /// <summary>Replaces every occurrence; the replacement is literal too, so "$1" stays "$1".</summary>
    public static string Replace(string text, string query, string replacement, bool caseSensitive, bool wholeWord)
        => string.IsNullOrEmpty(query) ? text : Pattern(query, caseSensitive, wholeWord).Replace(text, _ => replacement);

    // Whole word means no letter, digit or underscore right before or after the hit. Chinese has no
    // spaces between words, so a Chinese query inside a Chinese sentence is never a whole word.
    private static Regex Pattern(string query, bool caseSensitive, bool wholeWord)
    {
        var pattern = Regex.Escape(query);
        if (wholeWord) pattern = @"(?<![\p{L}\p{N}_])" + pattern + @"(?![\p{L}\p{N}_])";
        return new Regex(pattern, caseSensitive ? RegexOptions.CultureInvariant : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

/// <summary>查找范围在界面上的顺序与文字。</summary>
public static class FindReplaceScopes
{
    public static IReadOnlyList<FindReplaceScope> All { get; } =
        [FindReplaceScope.AllLines, FindReplaceScope.Original, FindReplaceScope.Translated];

    public static string DisplayName(FindReplaceScope scope) => scope switch
    {
        FindReplaceScope.Original => Loc.L("原文"),
        FindReplaceScope.Translated => Loc.L("译文"),
        _ => Loc.L("全部"),
    };
}
