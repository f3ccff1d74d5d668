using System.Text.Json.Serialization;

namespace Galvilia.Core.Watch;

/// <summary>감시 폴더 설정과 중복 방지 키 목록.</summary>
public sealed record WatchFolderConfig
{
    public bool IsEnabled { get; init; }

    /// <summary>감시 근본 폴더. 미지정(null/공백)이면 구성되지 않은 상태다.</summary>
    public string? WorkspacePath { get; init; }

    /// <summary>
    /// Each subfolder starts with its role's default name and a null second value, so a fresh
    /// config is usable without any loaded file.
    /// </summary>
    public WatchSubdirectory Inbox { get; init; } = new(WatchRoles.DefaultName(WatchRole.Inbox), null);
    public WatchSubdirectory Processed { get; init; } = new(WatchRoles.DefaultName(WatchRole.Processed), null);
    public WatchSubdirectory Output { get; init; } = new(WatchRoles.DefaultName(WatchRole.Output), null);

    public WatchAction Preset { get; init; } = new();
    public bool MoveSourceAfterSuccess { get; init; }

    /// <summary>중복 방지 정본 키. 새 버전은 이 두 목록만 쓴다.</summary>
    public IReadOnlyList<string> ProcessedKeys { get; init; } = [];
    /// <summary>
    /// Empty rather than null by default, so callers can enumerate these lists without null checks;
    /// Load also replaces null lists read from JSON with empty ones.
    /// </summary>
    public IReadOnlyList<string> FailedKeys { get; init; } = [];

    /// <summary>v1에서 이전된 id 전용 목록. <b>읽기 전용으로만 유지</b>한다.</summary>
    public IReadOnlyList<string> ProcessedIds { get; init; } = [];
    /// <summary>
    /// Legacy id lists are still loaded and kept, but new entries go only to ProcessedKeys and
    /// FailedKeys.
    /// </summary>
    public IReadOnlyList<string> FailedIds { get; init; } = [];

    /// <summary>processed.keys 한도(최근 4,000개).</summary>
    public const int ProcessedKeyLimit = 4000;
    /// <summary>failed.keys 한도(최근 1,000개).</summary>
    public const int FailedKeyLimit = 1000;

    /// <summary>감시 근본 폴더가 지정됐는가.</summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(WorkspacePath);

    /// <summary>역할로 하위 폴더를 고른다.</summary>
    public WatchSubdirectory this[WatchRole role] => role switch
    {
        WatchRole.Inbox => Inbox,
        WatchRole.Processed => Processed,
        _ => Output,
    };

    /// <summary>역할로 하위 폴더를 바꾼 사본을 만든다.</summary>
    public WatchFolderConfig With(WatchRole role, WatchSubdirectory value) => role switch
    {
        WatchRole.Inbox => this with { Inbox = value },
        WatchRole.Processed => this with { Processed = value },
        _ => this with { Output = value },
    };
}
