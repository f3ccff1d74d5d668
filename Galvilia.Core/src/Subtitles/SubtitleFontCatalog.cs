/*
 * Builds the list of subtitle fonts usable on this machine and checks subtitle text against the
 * chosen one. Discover walks the fixed Candidates list in order, loads each existing file through
 * FontFile and keeps those covering Probe, recording Korean coverage on each SubtitleFontOption.
 * Resolve picks one option from a stored key, and KoreanWarning and MissingGlyphs then test cue
 * text against it.
 */
using System.IO;
using System.Text;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

// 内置黑体能显示中文、日文、韩文和西欧文字；系统字体各有取舍，多数不能显示韩文。
// 所以这里给出一组候选，并且只列出这台机器上实际装着的字体。
public static class SubtitleFontCatalog
{
    public const string BundledKey = "bundled";
    public const string BundledFileName = "SourceHanSansSC-Medium.otf";
    public const string BundledAssFontName = "Source Han Sans SC Medium";

    /// <summary>
    /// A font must cover this whole string to be listed; KoreanProbe is checked separately and only
    /// sets CoversKorean, so fonts lacking Korean still appear.
    /// </summary>
    public const string Probe = "中文繁體あア漢AéñüçßøåÀ的一是不了人我在有他这为之大来以个中上们到说国和地也子时道出而要于就下得可你年生自会那后能对着事其里所去行过家十用发天如然作方成者多日都三小军二无同么经法当起与好看学进种将还分此心前面又定见只主没公从這個們說對來時經學無會麼還臉";
    public const string KoreanProbe = "한국어";

    public sealed record Candidate(
        string Key, string DisplayName, string AssFontName,
        string RelativeFile, int FaceIndex, string Summary);

    // 候选项的顺序就是界面上显示的顺序。
    public static IReadOnlyList<Candidate> Candidates =>
    [
        new(BundledKey, Loc.L("内置思源黑体"), BundledAssFontName, BundledFileName, 0,
            Loc.L("简繁日韩和西欧文字都能显示。不确定选哪个就用它。")),
        new("msyh",    Loc.L("微软雅黑"), "Microsoft YaHei", "msyh.ttc", 0,
            Loc.L("不能显示韩文。")),
        new("simsun",  Loc.L("宋体"), "SimSun", "simsun.ttc", 0,
            Loc.L("笔画细，字号小时不易看清。不能显示韩文。")),
        new("dengxian", Loc.L("等线"), "DengXian", "Deng.ttf", 0,
            Loc.L("不能显示韩文。")),
        new("msjh",    Loc.L("微软正黑"), "Microsoft JhengHei", "msjh.ttc", 0,
            Loc.L("不能显示韩文。")),
    ];

    // 只出现磁盘上确实存在、且确实覆盖得了预览文字的字体。
    public static IReadOnlyList<SubtitleFontOption> Discover(string bundledFontsDir, string? systemFontsDir = null)
    {
        // Without a system folder given, the Fonts folder under the Windows directory is searched.
        systemFontsDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        var found = new List<SubtitleFontOption>();
        foreach (var c in Candidates)
        {
            // Only the bundled entry is looked up in bundledFontsDir; all others in
            // systemFontsDir.
            var path = Path.Combine(c.Key == BundledKey ? bundledFontsDir : systemFontsDir, c.RelativeFile);
            if (!File.Exists(path))
            {
                continue;
            }

            var file = FontFile.TryLoad(path, c.FaceIndex);
            if (file is null || !file.Covers(Probe))
            {
                continue;
            }

            // Korean coverage is computed once here, and KoreanWarning later reads it.
            found.Add(new SubtitleFontOption(c.Key, c.AssFontName,
                c.Key == BundledKey, file.Covers(KoreanProbe), file));
        }

        return found;
    }

    // 用记下的候选项；已经不在列表里（字体被卸载了）或者压根没有记录，
    // 就退回内置字体，再没有就取第一个。
    public static SubtitleFontOption? Resolve(IReadOnlyList<SubtitleFontOption> options, string? key) =>
        options.FirstOrDefault(o => o.Key == key) ?? options.FirstOrDefault(o => o.IsBundled) ?? options.FirstOrDefault();

    // 韩文音节块，连同几个韩文字母区。
    public static bool ContainsHangul(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // EnumerateRunes yields whole code points, so surrogate pairs are read as one value.
        foreach (var r in text.EnumerateRunes())
        {
            var c = r.Value;
            if (c is >= 0xAC00 and <= 0xD7A3 or >= 0x1100 and <= 0x11FF or >= 0x3130 and <= 0x318F or >= 0xA960 and <= 0xA97F)
            {
                return true;
            }
        }

        return false;
    }

    // 字体不能显示韩文、而字幕原文或译文里有韩文时，给出提示。
    public static string? KoreanWarning(IEnumerable<SubtitleCue> cues, SubtitleFontOption? font)
    {
        if (font is null || font.CoversKorean)
        {
            return null;
        }

        if (!cues.Any(c => ContainsHangul(c.Text) || ContainsHangul(c.TranslatedText)))
        {
            return null;
        }

        return Loc.Lf("字幕里有韩文，「{0}」不能显示韩文，会变成空框。请改用「内置思源黑体」。", font.DisplayName);
    }

    // 识别结果和翻译结果都要过问。
    public static IReadOnlyList<string> MissingGlyphs(IEnumerable<SubtitleCue> cues, SubtitleFontOption font)
    {
        // Each cue's text, plus its translation when HasTranslation is set, is joined with
        // newlines into one string for a single MissingGlyphs call.
        var sb = new StringBuilder();
        foreach (var c in cues)
        {
            sb.Append(c.Text).Append('\n');

            if (c.HasTranslation)
            {
                sb.Append(c.TranslatedText).Append('\n');
            }
        }

        return font.Font.MissingGlyphs(sb.ToString());
    }
}
