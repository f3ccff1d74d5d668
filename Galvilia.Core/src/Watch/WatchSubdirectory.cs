namespace Galvilia.Core.Watch;

/// <summary>
/// 待处理目录下的一个直接子目录。快照语义:
/// <see cref="FileId"/> 是它 <em>探测时</em> 的文件 id,用来判定"这是不是记着的那个目录";
/// <see cref="Name"/> 是它 <em>此刻</em> 的叶名。id 为 null = 没有取到文件 id。
/// </summary>
public sealed record WatchSubdirectory(string Name, string? FileId = null);
