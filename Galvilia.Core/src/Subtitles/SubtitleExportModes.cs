/*
 * Turns subtitle cues into export text and writes it to disk. DisplayLines picks, for each cue,
 * which of the original and translated lines appear and in what order, and DisplayText joins them.
 * A missing or empty translation leaves only the original. SubtitleExportNaming builds a default
 * name from the video's base name, a localized mode suffix and an extension. SubtitleFileWriter
 * picks a name that clashes with no existing or pending temp file, writes a temp file and then
 * renames it into place.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Subtitles;

/// <summary>纯字幕导出：模式/文件名/写盘。只读字幕数据，缺译文自动退化，不含 UI / BurnIn。</summary>
public static class SubtitleExportModes
{
    /// <summary>
    /// Localized label for each mode; a value outside the four listed falls back to its enum name.
    /// </summary>
    public static string DisplayName(SubtitleExportMode m) => m switch
    {
        SubtitleExportMode.OriginalOnly => Loc.L("原文"),
        SubtitleExportMode.TranslatedOnly => Loc.L("译文"),
        SubtitleExportMode.Bilingual => Loc.L("双语（原上译下）"),
        SubtitleExportMode.BilingualTranslatedFirst => Loc.L("双语（译上原下）"),
        _ => m.ToString(),
    };

    /// <summary>一条 cue 在某模式下的显示文本（两行时换行分隔）。</summary>
    public static string DisplayText(SubtitleCue cue, SubtitleExportMode mode, PunctuationDisplay punctuation = PunctuationDisplay.Show)
    {
        var (top, bottom) = DisplayLines(cue, mode, punctuation);
        // Bottom is set only when two lines are shown, so Bilingual with 'Hello' and translation
        // 'Bonjour' gives 'Hello\nBonjour', and a single-line result has no trailing newline.
        return bottom == null ? top : top + "\n" + bottom;
    }

    /// <summary>导出/烧录的 2 行：(上, 下?)。和预览同一套逻辑，所见即所得。</summary>
    public static (string Top, string? Bottom) DisplayLines(SubtitleCue cue, SubtitleExportMode mode,
        PunctuationDisplay punctuation = PunctuationDisplay.Show)
    {
        string text = SubtitlePunctuation.Apply(cue.Text, punctuation);
        // The translation is changed only under HideAll, where all its punctuation is stripped;
        // other punctuation settings affect the original text alone.
        string? trans = cue.HasTranslation
            ? (punctuation == PunctuationDisplay.HideAll ? SubtitlePunctuation.StripAll(cue.TranslatedText) : cue.TranslatedText)
            : null;
        // An empty translation counts as none, so both bilingual modes drop to the original as one
        // line and TranslatedOnly shows the original instead.
        if (trans is not null && trans.Length == 0) trans = null;
        return mode switch
        {
            SubtitleExportMode.OriginalOnly => (text, null),
            SubtitleExportMode.TranslatedOnly => (trans ?? text, null),
            SubtitleExportMode.Bilingual => trans is null ? (text, null) : (text, trans),
            SubtitleExportMode.BilingualTranslatedFirst => trans is null ? (text, null) : (trans, text),
            _ => (text, null),
        };
    }

    /// <summary>模式列表（顺序固定，UI 直接用）。</summary>
    public static IReadOnlyList<SubtitleExportMode> All { get; } =
        new[] { SubtitleExportMode.OriginalOnly, SubtitleExportMode.TranslatedOnly,
                SubtitleExportMode.Bilingual, SubtitleExportMode.BilingualTranslatedFirst };
}

/// <summary>默认文件名：视频 basename + 后缀。</summary>
public static class SubtitleExportNaming
{
    public static string Suffix(SubtitleExportMode mode) => mode switch
    {
        SubtitleExportMode.OriginalOnly => Loc.L("_原文"),
        SubtitleExportMode.TranslatedOnly => Loc.L("_译文"),
        SubtitleExportMode.Bilingual => Loc.L("_双语"),
        SubtitleExportMode.BilingualTranslatedFirst => Loc.L("_双语译上"),
        _ => "",
    };

    /// <summary>视频路径 + 后缀 + 后缀名 → 默认文件名（不带目录）。</summary>
    public static string DefaultFileName(string videoPath, SubtitleExportMode mode, string extension)
        => System.IO.Path.GetFileNameWithoutExtension(videoPath) + Suffix(mode) + "." + extension.TrimStart('.');
}

/// <summary>写盘：UTF-8 + BOM；同名不覆盖。</summary>
public static class SubtitleFileWriter
{
    /// <summary>未提交写入的临时后缀。</summary>
    public const string TempSuffix = ".galvilia-tmp";

    /// <summary>写字符串正文为 BOM-UTF-8 文本。</summary>
    public static string Write(string requestedPath, string content)
    {
        // Encoding.UTF8.GetBytes emits no byte order mark, so the UTF-8 preamble is prepended
        // here.
        var bom = new System.Text.UTF8Encoding(true).GetPreamble();
        var bytes = bom.Concat(System.Text.Encoding.UTF8.GetBytes(content)).ToArray();
        return WriteBytes(requestedPath, bytes);
    }

    /// <summary>同名不覆盖：UniquePath 给出候选名，先写临时文件再改名；写入成功返回实际路径。</summary>
    public static string WriteBytes(string requestedPath, byte[] bytes)
    {
        string dir = System.IO.Path.GetDirectoryName(requestedPath) ?? ".";
        string baseName = System.IO.Path.GetFileNameWithoutExtension(requestedPath);
        string extension = System.IO.Path.GetExtension(requestedPath).TrimStart('.');
        // 任一被识别文件名（含另一未提交写入预留的 .galvilia-tmp）都要跳过，避免序号重叠
        string destination = Convert.OutputNaming.UniquePath(dir, baseName, extension,
            p => System.IO.File.Exists(p) || System.IO.File.Exists(p + TempSuffix));
        string tempPath = destination + TempSuffix;
        try
        {
            // GetDirectoryName yields an empty string for a bare file name, and CreateDirectory
            // rejects an empty path, so the current directory is used instead.
            System.IO.Directory.CreateDirectory(dir.Length == 0 ? "." : dir);
            System.IO.File.WriteAllBytes(tempPath, bytes);
            // File.Move without overwrite throws if the destination appeared after the name was
            // picked; the catch then removes the temp file and the exception reaches the caller.
            System.IO.File.Move(tempPath, destination);      // 失败不出现正式文件
            return destination;
        }
        catch
        {
            // Cleanup errors are swallowed so that the original exception is the one rethrown.
            try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { /* 尽力，不改写用户可见语义 */ }
            throw;
        }
    }
}
