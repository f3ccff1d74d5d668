using System.Collections.Generic;

namespace Galvilia.Core.Batch;

/// <summary>
/// 一次批量压制会话里<b>会变</b>的那层设置。它是一条 <b>record</b>：
/// 所有"换东西"都产出一份<b>新</b>的 <c>BatchSession</c>，而不是改动原有的那份。
/// 读这个对象的人拿到的是<b>快照</b>，不是实时值：
/// - <see cref="Folder"/>：本列表的目录根来源（<c>null</c> = 没有目录根）。
/// - <see cref="ExternalFiles"/>：不经目录、直接放进列表里的文件。
/// - <see cref="SelectedKeys"/>：列表里现在勾选的行。
/// - <see cref="CustomOutputFolder"/>：null = 默认输出位置；非 null = 输出进这个目录。
/// - <see cref="Style"/>：整批版式。
/// - <see cref="IncludeBurn"/>：这批压制要不要烧字幕。
/// </summary>
public sealed record BatchSession(
    string? Folder,
    IReadOnlyList<string> ExternalFiles,
    IReadOnlyList<string> SelectedKeys,
    string? CustomOutputFolder,
    BatchStyle Style,
    bool IncludeBurn)
{
    /// <summary>
    /// The starting session has no folder, no external files and no selection, so HasList is false.
    /// It uses the default style, and burning is on.
    /// </summary>
    public static BatchSession Empty { get; }
        = new(null, System.Array.Empty<string>(), System.Array.Empty<string>(), null, new BatchStyle(), true);

    /// <summary>列表是否有来源：有目录根，或者至少有一个外部文件。</summary>
    public bool HasList => Folder is not null || ExternalFiles.Count > 0;

    /// <summary>是否把子文件夹里的文件也纳入列表。</summary>
    public bool IncludeSubfolders { get; init; } = true;
}
