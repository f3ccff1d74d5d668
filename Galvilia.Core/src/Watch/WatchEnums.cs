namespace Galvilia.Core.Watch;

/// <summary>
/// 0 无损直通 / 1 按比例压缩 / 2 限体积压缩。watch-folder.v1.json 按 camelCase 名字保存。
/// </summary>
public enum WatchActionKind
{
    Remux = 0,
    CompressRatio = 1,
    Cap = 2,
}

/// <summary>工作区里的三个子目录。</summary>
public enum WatchRole
{
    Inbox,
    Processed,
    Output,
}

/// <summary>监视目录的当前状态（现算，不保存）。</summary>
public enum WatchState
{
    NotConfigured,
    Disabled,
    Enabled,
    Active,
    Blocked,
}
