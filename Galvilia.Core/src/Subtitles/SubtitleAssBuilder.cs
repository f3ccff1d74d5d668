/*
 * Turns cues and a SubtitleAppearance into an ASS script for libass preview and burn-in.
 * ComputeLayout converts the appearance and play resolution into sizes, margins and a wrap width.
 * AppendHeader writes a single style from that layout. Each usable cue then becomes a Dialogue
 * line whose text EventText wraps and escapes. BuildSingle reuses Build with a fixed time window.
 */
using System.Globalization;
using System.Text;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// 单个字幕 cue：主文本与可选的第二行文本。
/// </summary>
public sealed record AssCue(double Start, double End, string Primary, string Secondary)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Primary) && string.IsNullOrWhiteSpace(Secondary);
}

/// <summary>
/// 构造供 libass 预览与烧录用的 ASS 脚本。
/// </summary>
public static class SubtitleAssBuilder
{
    public const string StyleName = "Galvilia";
    public sealed record Layout(
        int PlayResX, int PlayResY,
        double EmPx, double AssFontSize, double SecondAssFontSize,
        int MarginH, int MarginV,
        double BoxWidth);

    public static Layout ComputeLayout(int playResX, int playResY, SubtitleAppearance a, FontFile font)
    {
        // Scales the slider size by playResY over the reference height, e.g. size 28 at 1080 gives
        // about 76.14 px.
        double rendered = SubtitleFontMetrics.RenderedFontSize(a.FontSize, playResY);
        // Font-specific conversion so the rendered em matches that pixel size; the second line is
        // then 0.85 of it.
        double assFontSize = font.AssFontSizeForEm(rendered);
        return new(
            PlayResX: playResX,
            PlayResY: playResY,
            EmPx: rendered,
            AssFontSize: assFontSize,
            SecondAssFontSize: assFontSize * SubtitleAppearance.SecondLineScale,
            MarginH: (int)Math.Round(
                playResX * (1 - SubtitleAppearance.BoxWidthFraction) / 2),
            MarginV: (int)Math.Round(playResY * a.VerticalPosition),
            BoxWidth: playResX * SubtitleAppearance.BoxWidthFraction);
    }

    /// <summary>
    /// 构造 ASS 头部（Script Info + Styles）与每条 cue 的 Dialogue 行。
    /// </summary>
    public static string Build(
        IEnumerable<AssCue> cues,
        int playResX, int playResY,
        SubtitleAppearance a, SubtitleFontOption font)
    {
        Layout layout = ComputeLayout(playResX, playResY, a, font.Font);
        var sb = new StringBuilder();
        AppendHeader(sb, layout, a, font);
        foreach (AssCue cue in cues)
        {
            // Blank cues and cues with zero or negative duration produce no event; the zero event
            // margins fall back to the style margins.
            if (cue.IsEmpty || cue.End <= cue.Start) continue;
            sb.Append("Dialogue: 0,")
              .Append(Timestamp(cue.Start)).Append(',')
              .Append(Timestamp(cue.End)).Append(',')
              .Append(StyleName)
              .Append(",,0,0,0,,")
              .Append(EventText(cue, layout, font.Font))
              .Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>单条 cue 的预览用 ASS（时间固定为 0~10 秒）。</summary>
    public static string BuildSingle(
        AssCue cue,
        int playResX, int playResY,
        SubtitleAppearance a, SubtitleFontOption font)
    {
        // `with` copies the cue, so the caller's cue keeps its own times.
        return Build([cue with { Start = 0, End = 10 }], playResX, playResY, a, font);
    }

    private static void AppendHeader(StringBuilder sb, Layout l, SubtitleAppearance a, SubtitleFontOption font)
    {
        SubtitleEmphasisStyle s = a.Emphasis;
        // Invariant formatting keeps '.' as the decimal mark; a comma would split the
        // comma-separated Style fields.
        var inv = CultureInfo.InvariantCulture;
        // WrapStyle 2 turns off libass automatic wrapping, so only the \N breaks inserted by
        // EventText split lines; alignment 2 places text at bottom centre.
        sb.Append("[Script Info]\nScriptType: v4.00+\n")
          .Append("PlayResX: ").Append(l.PlayResX).Append("\nPlayResY: ").Append(l.PlayResY).Append('\n')
          .Append("WrapStyle: 2\nScaledBorderAndShadow: yes\nYCbCr Matrix: None\n\n")
          .Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n")
          .Append("Style: ").Append(StyleName).Append(',')
          .Append(font.AssFontName).Append(',')
          .Append(l.AssFontSize.ToString("0.##", inv)).Append(',')
          .Append(SubtitleEmphasisStyles.PrimaryColour(s)).Append(",&H00FFFFFF,")
          .Append(SubtitleEmphasisStyles.OutlineColour(s)).Append(',')
          .Append(SubtitleEmphasisStyles.BackColour(s)).Append(",0,0,0,0,100,100,0,0,")
          .Append(SubtitleEmphasisStyles.BorderStyle(s)).Append(',')
          .Append(SubtitleEmphasisStyles.Outline(s, l.EmPx).ToString("0.##", inv)).Append(',')
          .Append(SubtitleEmphasisStyles.Shadow(s, l.EmPx).ToString("0.##", inv)).Append(",2,")
          .Append(l.MarginH).Append(',').Append(l.MarginH).Append(',').Append(l.MarginV).Append(",1\n\n")
          .Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
    }

    public static string EventText(AssCue cue, Layout l, FontFile font)
    {
        // Measures with the same font size the style declares, against BoxWidth, so wrapped lines
        // fit between the horizontal margins.
        IReadOnlyList<string> primaryLines = SubtitleLineBreaker.WrapAll(cue.Primary, l.BoxWidth, s => font.MeasurePx(s, l.AssFontSize));
        string primaryText = string.Join("\\N", primaryLines.Select(Escape));
        if (!string.IsNullOrWhiteSpace(cue.Secondary))
        {
            IReadOnlyList<string> second = SubtitleLineBreaker.WrapAll(cue.Secondary, l.BoxWidth, s => font.MeasurePx(s, l.SecondAssFontSize));
            // ASS alpha 00 is opaque; (1 - 0.9) * 255 = 25.5 rounds to even, giving 26, written as
            // 1A.
            int alpha = (int)Math.Round((1 - SubtitleAppearance.SecondLineOpacity) * 255);
            string secondText = string.Join("\\N", second.Select(Escape));
            // The override block after \N resizes and fades only the second-line text that follows
            // it.
            primaryText += "\\N{\\fs" + l.SecondAssFontSize.ToString("0.##", CultureInfo.InvariantCulture)
                        + "\\alpha&H" + alpha.ToString("X2") + "&}" + secondText;
        }
        return primaryText;
    }

    /// <summary>
    /// Braces would otherwise start ASS override blocks and hide or alter the text.
    /// </summary>
    public static string Escape(string line) => line.Replace("{", "\\{").Replace("}", "\\}");

    public static string Timestamp(double seconds)
    {
        // Converts to whole centiseconds; negative or non-finite input becomes 0, and the 1e-6
        // keeps values like 122.99999 from flooring one short.
        long cs = (long)Math.Floor((double.IsFinite(seconds) ? Math.Max(0, seconds) : 0) * 100 + 1e-6);
        long h = cs / 360000; cs %= 360000;
        long m = cs / 6000; cs %= 6000;
        long s = cs / 100; cs %= 100;
        // For example, 3725.5 s gives 1:02:05.50; hours are not zero-padded.
        return $"{h}:{m:00}:{s:00}.{cs:00}";
    }
}
