using System.Globalization;
using System.Text;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>字幕统计表的一行：文件名、视频时长（没有视频时为空）、字幕条数、原文字数。</summary>
public sealed record SubtitleStatsRow(string FileName, double? DurationSeconds, int CueCount, int Characters);

/// <summary>字幕统计表（CSV）：一个文件一行，UTF-8 带 BOM，Excel 直接打开不乱码。</summary>
public static class SubtitleStatsCsv
{
    /// <summary>Characters are counted as text elements (<see cref="CueText.Count"/>) over the original lines.</summary>
    public static SubtitleStatsRow SingleFileRow(string fileName, double? durationSeconds, IReadOnlyList<SubtitleCue> cues)
        => new(fileName, durationSeconds, cues.Count, cues.Sum(c => CueText.Count(c.Text)));

    public static byte[] Bytes(IEnumerable<SubtitleStatsRow> rows)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(',', new[] { Loc.L("文件"), Loc.L("视频时长"), Loc.L("字幕条数"), Loc.L("字数") }.Select(Field))).Append("\r\n");
        foreach (var r in rows)
            sb.Append(Field(r.FileName)).Append(',')
              .Append(r.DurationSeconds is { } d ? CueTime.Format(d) : "").Append(',')
              .Append(r.CueCount.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(r.Characters.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        return new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
    }

    // RFC 4180: a field holding a comma, quote or line break is quoted, with quotes doubled.
    private static string Field(string s)
        => s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
