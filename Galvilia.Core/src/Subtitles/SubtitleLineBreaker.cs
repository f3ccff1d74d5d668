/*
 * Splits subtitle text into display rows no wider than maxWidth, as judged by the caller's measure
 * function. WrapAll splits on line breaks and passes each paragraph to Wrap. Wrap consumes tokens
 * from Tokenize and packs them greedily into a row. When a token does not fit, it keeps closing
 * punctuation off the start of a row and opening brackets off the end of one, by moving one token
 * across the break. Words wider than a whole row are cut into pieces by HardSplit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Galvilia.Core.Subtitles;

/// <summary>把一段字幕文字切成每行放得下的几行。</summary>
public static class SubtitleLineBreaker
{
    /// <summary>CJK 标点第一类：不能作为一行的行首字符。</summary>
    const string NoBreakBefore = "。，、；：？！」』）】〉》’”…～·,.;:?!)]}>%’”";

    /// <summary>CJK 标点第二类：不能作为一行的行末字符。</summary>
    const string NoBreakAfter = "（「『【〈《‘“([{<‘“";

    public static IReadOnlyList<string> WrapAll(string? text, double maxWidth, Func<string, double> measure)
    {
        var rows = new List<string>();
        // CRLF is normalised first so Windows line endings give no stray carriage returns; an
        // empty paragraph still yields one empty row, so blank lines survive.
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            rows.AddRange(Wrap(paragraph, maxWidth, measure));
        return rows;
    }

    /// <summary>
    /// Returns at least one row; an empty or all-space paragraph gives a single empty string.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string paragraph, double maxWidth, Func<string, double> measure)
    {
        var lines = new List<string>();
        var line = new List<Token>();
        // A space is only remembered here and inserted when the next visible token joins the same
        // row, so rows never end in a space.
        var pendingSpace = false;

        void Flush()
        {
            if (line.Count > 0) lines.Add(Text(line));
            line.Clear();
            pendingSpace = false;
        }

        void TrimTrailingSpaces()
        {
            while (line.Count > 0 && line[^1].IsSpace) line.RemoveAt(line.Count - 1);
        }

        foreach (var token in Tokenize(paragraph))
        {
            if (token.IsSpace)
            {
                // 行首的空格不是内容。
                if (line.Count > 0) pendingSpace = true;
                continue;
            }

            var candidate = new List<Token>(line);
            if (pendingSpace) candidate.Add(new Token(" ", IsSpace: true, IsCjk: false, NoBreakBefore: false));
            candidate.Add(token);

            // An empty row always accepts the token, so a single CJK character wider than maxWidth
            // still gets a row of its own rather than looping.
            if (line.Count == 0 || measure(Text(candidate)) <= maxWidth)
            {
                // 超宽的一个单词：行首放不下也得切开，不能就这么横着过去。
                if (line.Count == 0 && !token.IsCjk && measure(token.Text) > maxWidth)
                {
                    var pieces = HardSplit(token.Text, maxWidth, measure).ToList();
                    for (var i = 0; i < pieces.Count - 1; i++) lines.Add(pieces[i]);
                    line.Add(new Token(pieces[^1], IsSpace: false, IsCjk: false, NoBreakBefore: false));
                    pendingSpace = false;
                    continue;
                }

                line = candidate;
                pendingSpace = false;
                continue;
            }

            // 这一字放不下了。标点不能拖到下一行行首去，把前面的一个字一起请下来。
            if (token.NoBreakBefore)
            {
                // 把上一行末尾的一个字拿下来，跟标点一起放到下一行。
                var last = line.FindLastIndex(t => !t.IsSpace);
                // Requires another visible token to remain; for "你好" followed by "。" with no room,
                // the result is "你" flushed and "好。" starting the next row.
                var nonSpace = line.Count(t => !t.IsSpace);
                if (last > 0 && nonSpace >= 2)
                {
                    var carried = line[last];
                    line.RemoveRange(last, line.Count - last);
                    TrimTrailingSpaces();
                    Flush();
                    line.Add(carried);
                    line.Add(token);
                }
                else
                {
                    // 行只剩这一个字了，标点硬塞上去。
                    line.Add(token);
                }
                pendingSpace = false;
                continue;
            }

            Token? carriedOpener = null;
            var lastToken = line.Count > 0 ? line[^1] : default;
            // The row's last token is checked as a substring of NoBreakAfter; with more than one
            // token present, an opening bracket is moved down with the word that follows it.
            if (line.Count > 1 && !lastToken.IsSpace && NoBreakAfter.Contains(lastToken.Text, StringComparison.Ordinal))
            {
                carriedOpener = lastToken;
                line.RemoveAt(line.Count - 1);
                TrimTrailingSpaces();
            }
            Flush();
            // 超宽的单词换到新行后同样要按字符切开。
            if (!token.IsCjk && measure(token.Text) > maxWidth)
            {
                // The carried opener is prepended before cutting, so it stays on the same row as
                // the start of the word.
                var pieces = HardSplit((carriedOpener?.Text ?? "") + token.Text, maxWidth, measure).ToList();
                for (var i = 0; i < pieces.Count - 1; i++) lines.Add(pieces[i]);
                line.Add(new Token(pieces[^1], IsSpace: false, IsCjk: false, NoBreakBefore: false));
                continue;
            }
            if (carriedOpener is { } b) line.Add(b);
            line.Add(token);
        }

        // Emits the final partial row; pendingSpace is cleared by Flush so nothing leaks into the
        // next call.
        Flush();
        return lines.Count > 0 ? lines : [""];
    }

    /// <summary>一个超出整行宽度的单词按字符切开。</summary>
    static IEnumerable<string> HardSplit(string word, double maxWidth, Func<string, double> measure)
    {
        var piece = new StringBuilder();
        foreach (var element in CueText.Elements(word))
        {
            // The piece.Length check lets a single element wider than maxWidth form its own piece
            // instead of producing an empty one.
            if (piece.Length > 0 && measure(piece + element) > maxWidth)
            {
                yield return piece.ToString();
                piece.Clear();
            }
            piece.Append(element);
        }
        if (piece.Length > 0) yield return piece.ToString();
    }

    static List<Token> Tokenize(string paragraph)
    {
        var tokens = new List<Token>();
        var word = new StringBuilder();

        void FlushWord()
        {
            if (word.Length == 0) return;
            var text = word.ToString();
            // A word's NoBreakBefore flag depends only on its first element, so a Latin token such
            // as ")," is treated like closing punctuation.
            tokens.Add(new Token(text, IsSpace: false, IsCjk: false, NoBreakBefore: NoBreakBefore.Contains(CueText.Elements(text)[0], StringComparison.Ordinal)));
            word.Clear();
        }

        // TextElementEnumerator 按扩展字素簇走，一个 emoji 变体序列不会被拆开。
        var chars = System.Globalization.StringInfo.GetTextElementEnumerator(paragraph ?? "");
        while (chars.MoveNext())
        {
            var cluster = chars.GetTextElement();
            // The first rune of each cluster decides its class, so a CJK base followed by
            // combining marks stays one token.
            var first = System.Text.Rune.GetRuneAt(cluster, 0);

            // Any Unicode whitespace, including the ideographic space U+3000, becomes one ordinary
            // space token; runs of spaces collapse later because pendingSpace is a flag.
            if (System.Text.Rune.IsWhiteSpace(first) || first.Value == 0x3000)
            {
                FlushWord();
                tokens.Add(new Token(" ", IsSpace: true, IsCjk: false, NoBreakBefore: false));
                continue;
            }

            // 表意文字按单字拆开，前后各自成为可以断行的机会。
            if (IsCjk(first.Value))
            {
                FlushWord();
                tokens.Add(new Token(cluster, IsSpace: false, IsCjk: true, NoBreakBefore: NoBreakBefore.Contains(cluster, StringComparison.Ordinal)));
            }
            else
            {
                word.Append(cluster);
            }
        }
        FlushWord();
        return tokens;
    }

    /// <summary>CJK 表意文字、假名与常用全角标点。足以分隔一条字幕，不是完整的 UAX #14。</summary>
    public static bool IsCjk(int v) =>
        v is >= 0x2E80 and <= 0x2FDF or  // CJK 部首
             >= 0x2FF0 and <= 0x303F or  // 表意文字描述符、CJK 符号与标点
             >= 0x3040 and <= 0x31FF or  // 假名、注音、Hangul Compatibility Jamo、笔画
             >= 0x3200 and <= 0x4DBF or  // 带圈字符、CJK compat、CJK Ext A
             >= 0x4E00 and <= 0x9FFF or  // CJK
             >= 0xA960 and <= 0xA97F or  // Hangul Jamo Extended-A
             >= 0xAC00 and <= 0xD7FF or  // Hangul
             >= 0xF900 and <= 0xFAFF or  // CJK compat
             >= 0xFE30 and <= 0xFE4F or  // CJK 兼容形式
             >= 0xFF00 and <= 0xFFEF or  // 全角与半角形式
             >= 0x20000 and <= 0x3134F;  // CJK Ext B 及之后的补充平面

    /// <summary>
    /// Joins token texts directly; spaces exist as their own tokens, so no separator is added.
    /// </summary>
    static string Text(IEnumerable<Token> ts) => string.Concat(ts.Select(t => t.Text));

    /// <summary>
    /// One unit of wrapping: a Latin word, a single CJK cluster or a space.
    /// </summary>
    readonly record struct Token(string Text, bool IsSpace, bool IsCjk, bool NoBreakBefore);
}
