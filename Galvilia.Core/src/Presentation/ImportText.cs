using Galvilia.Core.Localization;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Both «folder has nothing importable» wordings and the «folder can't be opened» wordings, kept
/// in one place so every caller shows the same sentences.
/// </summary>
public static class ImportText
{
    public static string NothingFoundTitle => Loc.L("这个文件夹里没有可导入的视频");

    /// <summary>
    /// Folder names are joined with the localized list separator; an empty sequence yields an empty
    /// name inside the brackets.
    /// </summary>
    public static string NothingFound(IEnumerable<string> folderNames, bool includeSubfolders) =>
        Loc.Lf("「{0}」{1}里没有找到可导入的音视频文件。",
            string.Join(Loc.L("、"), folderNames),
            includeSubfolders ? Loc.L("及其子文件夹") : Loc.L("（未包含子文件夹）"));

    public static string UnreadableTitle => Loc.L("Galvilia 无法处理选中的文件");

    public static string Unreadable(IEnumerable<string> folderNames) =>
        Loc.Lf("打不开这些文件夹：{0}。", string.Join(Loc.L("、"), folderNames));
}
