/*
 * Fixes one batch style and output folder, then turns each item and export mode into target paths
 * using the naming rules in BatchNaming. Destination is the single place where directory, file
 * name, suffix and extension are joined, so prepared SRTs, burned outputs, candidates and the
 * preview all follow one formula.
 */
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

/// 批量产物的**命名公式**：一次捕获样式与输出目录，产出预生成 SRT 路径、
/// 烧录成品路径及其候选集、目标语言标签与命名示例。
public sealed record BatchOutputResolver(BatchStyle Style, string OutputFolder)
{
    public string LanguageTag => BatchNaming.LanguageTag(Style.TargetLanguageName);

    /// 输出到源文件夹时放在源文件旁；否则放进输出目录（未指定时用临时目录下的默认落地夹），
    /// 项目内的条目保留相对子目录，防同名互压。
    public string Destination(BatchItem item, string suffix, string extension)
    {
        // Both slash kinds are normalized before splitting, and the last segment is the file name.
        // Example: key "s1/ep01.mkv" with suffix "_字幕烧录" and extension mp4 gives "ep01_字幕烧录.mp4".
        string[] parts = item.Key.Replace('/', '\\').Split('\\');
        string fileName = System.IO.Path.GetFileNameWithoutExtension(parts[^1]) + suffix;
        string directory;
        if (Style.Location == BatchOutputLocation.SourceFolder)
        {
            directory = System.IO.Path.GetDirectoryName(item.Path) ?? "";
        }
        else
        {
            // The temp-folder default applies only when OutputFolder is null. An empty string is
            // used as given.
            directory = OutputFolder ?? System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "Galvilia", BatchNaming.OutputFolderName);
            // External items go flat into the output folder. Project items get their key's
            // subfolder, so "s1\ep01" and "s2\ep01" do not collide.
            if (!item.IsExternal)
            {
                string? relativeDir = System.IO.Path.GetDirectoryName(
                    item.Key.Replace('/', '\\'));
                if (relativeDir is { Length: > 0 })
                    directory = System.IO.Path.Combine(directory, relativeDir);
            }
        }
        return System.IO.Path.Combine(directory, fileName + "." + extension);
    }

    /// 预生成 SRT 的目标（按导出模式、该条画面方向的排版与分段时机解析）。
    public string PreparedSrtPath(BatchItem item, SubtitleExportMode mode)
        => Destination(item, "", BatchNaming.PreparedSrtExtension(
            mode, Style.LayoutFor(item.EffectiveOrientation), Style.SplitTiming));

    /// 烧录成品的目标（按导出模式、命名风格与容器解析）。
    public string BurnedPath(BatchItem item, SubtitleExportMode mode)
        => Destination(item, BatchNaming.BurnedSuffix(mode, Style.Naming, LanguageTag),
            BatchNaming.BurnedExtension(item.Path, Style.Container));

    /// 烧录产物的全部候选路径：每个候选后缀与每个候选扩展名的组合。
    public IEnumerable<string> BurnedCandidates(BatchItem item, SubtitleExportMode mode)
        => BatchNaming.BurnedSuffixCandidates(mode, Style.Naming, LanguageTag)
            .SelectMany(suffix => BatchNaming.BurnedExtensionCandidates(item.Path, Style.Container)
                .Select(ext => Destination(item, suffix, ext)));

    /// <summary>
    /// Returns the first candidate that exists, checking the current style and container first, or
    /// null if none exists.
    /// </summary>
    public string? ExistingBurned(BatchItem item, SubtitleExportMode mode)
        => BurnedCandidates(item, mode).FirstOrDefault(File.Exists);

    /// 命名预览示例（与烧录产物命名同一公式）。
    public string NamingExample => Loc.L("示例：原名") + BatchNaming.BurnedSuffix(
            Style.EffectiveMode, Style.Naming, LanguageTag) + "." + BatchNaming.BurnedExtension("示例.mp4", Style.Container);
}
