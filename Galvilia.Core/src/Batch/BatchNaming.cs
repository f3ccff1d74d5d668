/*
 * Builds and recognizes file names for batch outputs: prepared SRT extensions, burned-video
 * suffixes and extensions, and a file-name tag derived from the target language name. The
 * candidate methods widen one chosen naming style and container into every form either style or
 * container could produce. LooksLikeProduct checks a path against such a suffix list and counts it
 * as a batch product only when a source video with the stripped name sits beside it.
 */
using System.Globalization;
using System.Linq;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

/// 批量产物的命名。两种命名风格都写在这里，并且都要能认出来。
/// 只认当前风格的话，换一种风格后，旧产物就认不出来了。
public static class BatchNaming
{
    /// 批量产物的顶层落地夹名。
    public const string OutputFolderName = "Galvilia 批量字幕输出";

    /// 来路不明的临时件归集处。
    public const string StrandedFolderName = "扫描到的临时文件";

    public const string StrandedNoteName = "说明.txt";

    /// 「跟随源文件」时可以沿用的容器，其余一律出 mp4。
    public static IReadOnlySet<string> FollowableContainers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "m4v", "mkv",
    };

    /// 预先生成的 SRT 的扩展名：按导出模式取基名；要分段时附上每条字数上限，
    /// 翻译后才分段的再加「译后」。
    public static string PreparedSrtExtension(SubtitleExportMode mode, BatchLayout layout, BatchSplitTiming timing)
    {
        string basePart = mode switch
        {
            SubtitleExportMode.TranslatedOnly => "translated",
            SubtitleExportMode.Bilingual => "bilingual",
            SubtitleExportMode.BilingualTranslatedFirst => "bilingual-translated-first",
            _ => "original",
        };
        if (!layout.PerformsSplit) return basePart + ".srt";
        // The null-forgiving access assumes MaxCharsPerCue has a value whenever PerformsSplit is
        // true. The invariant culture keeps the digits the same in every locale. Example:
        // Bilingual, 20 chars per cue, split after translation gives "bilingual-长-20-译后.srt".
        List<string> parts = new() { basePart, "长", layout.MaxCharsPerCue!.Value.ToString(CultureInfo.InvariantCulture) };
        if (timing == BatchSplitTiming.AfterTranslation) parts.Add("译后");
        return string.Join("-", parts) + ".srt";
    }

    /// 烧录成品的后缀，按导出模式与命名风格取。
    public static string BurnedSuffix(SubtitleExportMode mode, BatchNamingStyle naming, string languageTag)
    {
        // Only the LanguageTag style puts the target language into the name, and only for
        // TranslatedOnly; every other style or mode gets a fixed suffix.
        if (naming == BatchNamingStyle.LanguageTag)
        {
            return mode switch
            {
                SubtitleExportMode.TranslatedOnly => "-" + languageTag,
                SubtitleExportMode.Bilingual => "-bilingual",
                SubtitleExportMode.BilingualTranslatedFirst => "-bilingual-translated-first",
                _ => "-original",
            };
        }
        return mode switch
        {
            SubtitleExportMode.TranslatedOnly => "_字幕烧录",
            SubtitleExportMode.Bilingual => "_双语字幕",
            SubtitleExportMode.BilingualTranslatedFirst => "_双语字幕_译上原下",
            _ => "_原文字幕",
        };
    }

    /// 目标语言名变文件名标签：语言目录认得的用它的 Id；
    /// 认不出的只留字母、数字与 -/_，什么都不剩时用 translated。
    public static string LanguageTag(string targetLanguageName)
    {
        TranslationLanguage? lang = TranslationLanguageCatalog.Match(targetLanguageName);
        if (lang is not null) return lang.Id;
        // Null is treated as empty, so it ends as "translated". Example: an unmatched "My Lang!"
        // becomes "MyLang". Accented letters pass because IsLetterOrDigit accepts them.
        var sanitized = new string((targetLanguageName ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return sanitized.Length > 0 ? sanitized : "translated";
    }

    /// 烧录产物的扩展名：跟随源文件就沿用源容器，否则 mp4。
    public static string BurnedExtension(string sourcePath, BatchOutputContainer container)
    {
        if (container != BatchOutputContainer.FollowSource) return "mp4";
        // Example: "a.MKV" gives "mkv" and is kept. A source with no extension gives "", which is
        // not in the set, so it falls back to mp4.
        string ext = System.IO.Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
        return FollowableContainers.Contains(ext) ? ext : "mp4";
    }

    /// 这个模式下所有可能的烧录成品后缀（当前风格优先，再加两种风格各一份；
    /// 只要译文时，再加上语言目录里每种语言的标签后缀）。
    public static IReadOnlyList<string> BurnedSuffixCandidates(SubtitleExportMode mode, BatchNamingStyle naming, string languageTag)
    {
        List<string> result = new();
        // Skips duplicates and keeps first-seen order, so the current style's suffix stays at
        // index 0.
        void Add(string s) { if (!result.Contains(s)) result.Add(s); }
        Add(BurnedSuffix(mode, naming, languageTag));
        foreach (BatchNamingStyle n in new[] { BatchNamingStyle.ChineseSuffix, BatchNamingStyle.LanguageTag })
            Add(BurnedSuffix(mode, n, languageTag));
        // Adds the tag suffix of every catalog language, so TranslatedOnly products made for
        // another target language are still recognized.
        if (mode == SubtitleExportMode.TranslatedOnly)
            foreach (TranslationLanguage lang in TranslationLanguageCatalog.All)
                Add(BurnedSuffix(mode, BatchNamingStyle.LanguageTag, lang.Id));
        return result;
    }

    /// 批量产出的成品后缀，**不分模式**——所有导出模式的候选后缀去重合并。
    public static IReadOnlyList<string> ProductSuffixCandidates(BatchNamingStyle naming, string languageTag)
        => SubtitleExportModes.All.SelectMany(m => BurnedSuffixCandidates(m, naming, languageTag)).Distinct().ToList();

    /// 烧录产物的扩展名候选：当前容器的解析值，加上另两种容器各自的解析值。
    public static IReadOnlyList<string> BurnedExtensionCandidates(string sourcePath, BatchOutputContainer container)
    {
        List<string> r = new() { BurnedExtension(sourcePath, container) };
        // Mp4 always resolves to "mp4" and FollowSource to the source container or mp4, so the
        // list holds one or two distinct entries.
        foreach (BatchOutputContainer c in new[] { BatchOutputContainer.Mp4, BatchOutputContainer.FollowSource })
        {
            string e = BurnedExtension(sourcePath, c);
            if (!r.Contains(e)) r.Add(e);
        }
        return r;
    }

    /// 这是不是**批量自己产的烧录产物**——已知后缀，且去掉后缀后有同名视频，才算。
    public static bool LooksLikeProduct(string path, IReadOnlyList<string> suffixes, IReadOnlySet<string> videoExtensions)
    {
        string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        string directory = System.IO.Path.GetDirectoryName(path) ?? "";
        foreach (string suffix in suffixes)
        {
            // An empty suffix is skipped because it would match every name.
            if (suffix.Length == 0 || !baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // Example: "clip_双语字幕.mp4" with suffix "_双语字幕" leaves "clip". It is a product if
            // "clip.mp4", "clip.mkv" or another listed extension exists in the same folder. The
            // suffix match ignores case.
            string sourceBase = baseName[..^suffix.Length];
            // A non-empty remainder is required, so a file named only by a suffix never counts.
            if (sourceBase.Length > 0 && videoExtensions.Any(ext => System.IO.File.Exists(System.IO.Path.Combine(directory, sourceBase + "." + ext))))
                return true;
        }
        return false;
    }
}
