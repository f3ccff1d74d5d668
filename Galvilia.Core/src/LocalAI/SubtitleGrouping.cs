/*
 * Prepares subtitle segments for translation and maps the results back. Groups packs neighbouring
 * segments into sentence-sized groups within MaxSegsPerGroup and MaxCharsPerGroup. Redistribute
 * then cuts each group's translation into one piece per source, placing cuts near
 * length-proportional positions and steering them with BestCut's scores. All lengths count text
 * elements (graphemes), not UTF-16 chars.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// 翻译调用分组：相邻、未结束的分片并成句子级组再译；
/// 译文对齐回每片（长度比例切分 + 边界感知 + "…"/首字素兜底）。
/// </summary>
public static class SubtitleGrouping
{
    /// <summary>组内最多并几条。</summary>
    public const int MaxSegsPerGroup = 4;
    /// <summary>组内最大总显示字符数(按 TextElement)。</summary>
    public const int MaxCharsPerGroup = 320;

    /// <summary>句尾＝末尾为句号/终止标点（。！？!?… 或非缩写的 .），其后可跟引号/括号与空白。
    /// 大写字母缩写、省略号中的点及 Mr/Mrs/Dr/St/Jr/vs/No/Fig/etc 之后的点不算句尾。</summary>
    static readonly Regex SentenceEnd = new(
        @"(?:[。！？!?……]|(?<![A-Z])(?<!\.)(?<!\bMr)(?<!\bMrs)(?<!\bDr)(?<!\bSt)(?<!\bJr)(?<!\bvs)(?<!\bNo)(?<!\bFig)(?<!\betc)\.)['""”』」）)\]]*\s*$",
        RegexOptions.CultureInvariant);

    static readonly HashSet<string> CjkFunctionWords = new(StringComparer.Ordinal)
    {
        "的", "了", "是", "在", "和", "与", "或", "而", "就", "都", "也", "被",
        "把", "对", "从", "向", "为", "以", "及", "又", "很", "更",
    };

    /// <summary>文本（去掉末尾空白后）是否以句尾标点结束。</summary>
    public static bool EndsSentence(string text)
    {
        string trimmed = text.TrimEnd();
        // "Mr." and "U.S." do not end a sentence because of the lookbehinds, while "done." and
        // "好。」" do.
        return trimmed.Length > 0 && SentenceEnd.IsMatch(trimmed);
    }

    /// <summary>是否含可译内容：数字、拉丁字母(含扩展)、西里尔、泰文、假名、CJK 统一表意文字或谚文。</summary>
    public static bool HasContent(string text)
    {
        foreach (Rune rune in text.EnumerateRunes())
        {
            int cp = rune.Value;
            if (cp is >= 0x30 and <= 0x39
                or >= 0x41 and <= 0x5A
                or >= 0x61 and <= 0x7A
                or >= 0xC0 and <= 0x24F
                or >= 0x400 and <= 0x4FF
                or >= 0xE00 and <= 0xE7F
                or >= 0x3040 and <= 0x30FF
                or >= 0x4E00 and <= 0x9FFF
                or >= 0xAC00 and <= 0xD7AF)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 翻译分组 — 空白片与含分隔符的片各自单独成组；其余片按顺序并组，
    /// 遇句尾收组，超出条数或字符数上限时先断组。
    /// </summary>
    public static List<List<int>> Groups(IReadOnlyList<string> texts, string? delimiter = null)
    {
        var result = new List<List<int>>();
        var current = new List<int>();
        int curChars = 0;
        for (int i = 0; i < texts.Count; i++)
        {
            var t = texts[i];
            bool isBlank = string.IsNullOrWhiteSpace(t);
            bool isDelimiter = !string.IsNullOrEmpty(delimiter) && t.Contains(delimiter, StringComparison.Ordinal);
            if (isBlank | isDelimiter)
            {
                // 断组：当前组先收，本片单独成组。
                if (current.Count > 0)
                {
                    result.Add(current);
                    current = new List<int>();
                    curChars = 0;
                }
                result.Add([i]);
                continue;
            }
            int segChars = Length(t);
            // The capacity check runs only for a non-empty group, so a single segment longer than
            // MaxCharsPerGroup still forms its own group and is not split.
            if (current.Count > 0)
            {
                // 组级容量护栏：超出条数或字符数则先断组。
                if (current.Count >= MaxSegsPerGroup || curChars + segChars > MaxCharsPerGroup)
                {
                    result.Add(current);
                    current = new List<int>();
                    curChars = 0;
                }
            }
            current.Add(i);
            curChars += segChars;
            // The sentence check runs after adding, so the segment that ends a sentence closes the
            // group it joined.
            if (EndsSentence(t))
            {
                // 句尾收组。
                result.Add(current);
                current = new List<int>();
                curChars = 0;
            }
        }
        // A trailing run without sentence-ending punctuation still becomes a group, e.g. ["Hello",
        // "world.", "", "Next"] gives [[0,1],[2],[3]].
        if (current.Count > 0) result.Add(current);
        return result;
    }

    /// <summary>
    /// 译文对齐 — 把模型译文按 n 片的加权比例边界切成 n 段(返回 n 条文本)。
    /// 权重 = 原片显示长度(按字素)。译文字素数不足 n 或边界无法容纳时退化为匀分 <c>SplitEvenly</c>。
    /// </summary>
    public static List<string> Redistribute(string translation, IReadOnlyList<string> sources)
    {
        int n = sources.Count;
        if (n <= 1) return [translation];
        var chars = Elements(translation);
        // With fewer graphemes than pieces, proportional cuts cannot give each piece a grapheme,
        // so even splitting with repeats is used.
        if (chars.Length < n) return SplitEvenly(chars, n);
        // Each weight is at least 1, so an empty source still gets a share and the total is never
        // zero.
        var weights = sources.Select(s => Math.Max(1, Length(s))).ToList();
        int total = weights.Sum();
        var boundaries = new List<int>(); // cumulative character offsets before cut i
        int cum = 0;
        foreach (int w in weights.Take(n - 1))
        {
            cum += w;
            // Example: 10 graphemes with source lengths 3 and 7 give one target cut at
            // round(10·3/10) = 3; lengths 1 and 2 over 7 graphemes give round(2.33) = 2.
            boundaries.Add((int)Math.Round(chars.Length * (double)cum / total, MidpointRounding.AwayFromZero));
        }
        // Snap each boundary to the best-scoring cut inside [lower, chars.Length - remaining cuts].
        var snapped = new List<int>();
        // lower starts at 1 and each upper leaves one grapheme per remaining cut, so cuts strictly
        // increase and every piece gets at least one grapheme.
        int lower = 1;
        for (int i = 0; i < boundaries.Count; i++)
        {
            int tail = (n - 1) - i;
            int upper = chars.Length - tail;
            if (lower > upper) return SplitEvenly(chars, n);
            int b = BestCut(chars, boundaries[i], lower, upper);
            snapped.Add(b);
            lower = b + 1;
        }
        var pieces = new List<string>();
        int prev = 0;
        foreach (int b in snapped)
        {
            pieces.Add(string.Concat(chars[prev..b]));
            prev = b;
        }
        pieces.Add(string.Concat(chars[prev..]));
        return pieces.Select(p =>
        {
            // A whitespace-only piece trims to empty and is replaced by its first grapheme, itself
            // whitespace.
            string trimmed = p.Trim();
            // 修剪后为空的片保留其首字素，避免返回空串：
            return trimmed.Length > 0 ? trimmed : FirstElement(p);
        }).ToList();
    }

    /// <summary>扫描 [lower..upper] 内每个切点，取得分最高者。
    /// 标点之后加分；空白旁加分；两侧都非 CJK（西文词中间）扣分；
    /// 切点两侧为 CJK 功能词时扣分；与目标位置的距离扣分。</summary>
    static int BestCut(string[] chars, int target, int lower, int upper)
    {
        int best = Math.Min(Math.Max(target, lower), upper);
        double bestScore = double.NegativeInfinity;
        for (int b = lower; b <= upper; b++)
        {
            // A cut at b falls between graphemes b-1 and b; lower ≥ 1 and upper ≤ Length-1 keep
            // both indexes valid.
            string before = chars[b - 1], after = chars[b];
            // With target 5, a cut at 4 just after "，" scores -1 + 8 = 7, beating a cut at 5
            // between two Latin letters at 0 - 12 = -12.
            double score = -Math.Abs(b - target);
            if (IsPunctuation(before)) score += 8;
            else if (IsWhiteSpace(before) || IsWhiteSpace(after)) score += 5;
            else if (!IsCjk(before) && !IsCjk(after)) score -= 12;
            // 功能词旁的切点易产生残片，扣分
            if (IsCjk(before) && CjkFunctionWords.Contains(before)) score -= 3;
            if (IsCjk(after) && CjkFunctionWords.Contains(after)) score -= 4;
            // Strict comparison keeps the earliest of equally scored cuts.
            if (score > bestScore)
            {
                bestScore = score;
                best = b;
            }
        }
        return best;
    }

    /// <summary>译文是否有足够的切分余地分成 n 段：
    /// CJK 占比超过 30% 时按字素数判断，否则需至少 n-1 个空白字符。</summary>
    public static bool HasEnoughBoundaries(string translation, int n)
    {
        if (n <= 1) return true;
        var chars = Elements(translation);
        // Max avoids dividing by zero on empty text; "你好 world" has 2 of 8 graphemes CJK (25%), so
        // it needs n-1 whitespace characters instead.
        if (chars.Count(IsCjk) / (double)Math.Max(chars.Length, 1) > 0.3)
            return chars.Length >= n;
        return translation.Count(char.IsWhiteSpace) >= n - 1;
    }

    static bool IsPunctuation(string c) => c.Length == 1 && ",.;:!?、，。；：！？…—-–\"'）)]】》」』".Contains(c[0]);

    static bool IsWhiteSpace(string c) => c.Length > 0 && char.IsWhiteSpace(c[0]);

    /// <summary>CJK（含假名/韩文/全角）。</summary>
    public static bool IsCjk(string c)
    {
        if (c.Length == 0) return false;
        int cp = char.ConvertToUtf32(c, 0);
        return cp is >= 0x3000 and <= 0x30FF   // CJK 符号/假名
            or >= 0x4E00 and <= 0x9FFF   // CJK 统一表意文字
            or >= 0xAC00 and <= 0xD7AF   // 谚文
            or >= 0xFF00 and <= 0xFFEF;  // 全角
    }

    /// <summary>降级:按字素等分(恰好 n 项)。零字素时返回 n 项 "…"。</summary>
    static List<string> SplitEvenly(string[] chars, int n)
    {
        // With no graphemes, each of the n pieces becomes "…" so none is empty.
        if (chars.Length == 0) return Enumerable.Repeat("…", n).ToList();
        var pieces = new List<string>();
        for (int i = 0; i < n; i++)
        {
            // Integer division spreads graphemes evenly: 5 graphemes into 3 give ranges 0-1, 1-3
            // and 3-5.
            int from = chars.Length * i / n;
            int to = chars.Length * (i + 1) / n;
            // An empty range reuses the grapheme at from, e.g. 2 graphemes into 3 give the first,
            // the first again, then the second.
            string piece = from < to ? string.Concat(chars[from..to]) : chars[Math.Min(from, chars.Length - 1)];
            pieces.Add(string.IsNullOrWhiteSpace(piece) ? piece : piece.Trim());
        }
        return pieces;
    }

    /// <summary>
    /// 拼接各段(修剪后跳过空段)；相邻两侧都非 CJK 时插入空格。
    /// </summary>
    public static string NaturalJoin(IEnumerable<string> parts)
    {
        var sb = new StringBuilder();
        foreach (string raw in parts)
        {
            string p = raw.Trim();
            if (p.Length == 0) continue;
            if (sb.Length > 0)
            {
                string last = LastElement(sb.ToString());
                string first = FirstElement(p);
                // "Hello" then "world" join as "Hello world", while "你好" then "世界" join as "你好世界".
                if (!IsCjk(last) && !IsCjk(first)) sb.Append(' ');
            }
            sb.Append(p);
        }
        return sb.ToString();
    }

    /// <summary>显示长度按 TextElement(字素)计。</summary>
    static int Length(string s) => new StringInfo(s).LengthInTextElements;

    /// <summary>按 TextElement(字素)拆分。</summary>
    static string[] Elements(string s)
    {
        var list = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) list.Add(e.GetTextElement());
        return list.ToArray();
    }

    static string FirstElement(string s) => s.Length > 0 ? StringInfo.GetNextTextElement(s, 0) : "";

    static string LastElement(string s)
    {
        var a = Elements(s);
        return a.Length > 0 ? a[^1] : "";
    }
}
