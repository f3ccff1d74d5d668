using Galvilia.Core.Convert;
using Galvilia.Core.Import;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Watch;

/// <summary>감시 폴더 활동 항목. 문구는 LocText로 보관된다.</summary>
public sealed record WatchActivity(string FileName, LocText Text, bool IsFailure, DateTime Time)
{
    /// <summary>
    /// Text is rendered each time this is read, so the message follows the current localization.
    /// </summary>
    public string Message => Text.ToString();
}

/// <summary>
/// 감시 폴더 엔진 외부 경계. 전부 주입한다.
/// </summary>
public sealed class WatchFolderServices
{
    /// <summary>미디어 파일의 컨테이너·트랙 정보를 읽는다.</summary>
    public required Func<string, CancellationToken, Task<MediaInfo>> Probe { get; init; }

    /// <summary>변환 요청을 작업 대기열에 추가한다. 추가되지 않으면 false.</summary>
    public required Func<ConvertRequest, LocText, bool> Enqueue { get; init; }

    /// <summary>상세 로그 기록.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>빠른 시작 허용 여부.</summary>
    public Func<bool> FastStart { get; init; } = () => true;

    /// <summary>지금 Pro 접근 권한이 있는가.</summary>
    public Func<bool> HasProAccess { get; init; } = () => true;

    /// <summary>지원 읽기 확장자.</summary>
    public IReadOnlySet<string> ReadableExtensions { get; init; } = MediaFolderScanner.ReadableExtensions;

    /// <summary>
    /// Injectable clock, so stability timing and activity times can be driven by tests; the default
    /// is UTC, not local time.
    /// </summary>
    public Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

    /// <summary>최초 관찰 후 이 간격으로 두 번째 관찰.</summary>
    public TimeSpan SampleInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>변환 시작에 필요한 연속 안정 표본 수.</summary>
    public int RequiredStableTicks { get; init; } = StabilityTracker.DefaultRequiredStableTicks;

    /// <summary>타임아웃 — StabilityTracker.DefaultTimeout이 정본이다.</summary>
    public TimeSpan StabilityTimeout { get; init; } = StabilityTracker.DefaultTimeout;

    /// <summary>FSW 트리거 묶음 창.</summary>
    public TimeSpan ScanDebounce { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>안전 재스캔 간격.</summary>
    public TimeSpan SafetyRescanInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>자동화 폴더 폴링 주기.</summary>
    public TimeSpan PollingInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>FSW 보조 채널 사용 여부.</summary>
    public bool UseFileSystemWatcher { get; init; } = true;
}
