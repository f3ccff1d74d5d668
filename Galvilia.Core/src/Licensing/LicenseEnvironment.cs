/*
 * Bundles the licensing services, clock and timing settings into one init-only object, so tests
 * can supply their own clock and delays. The required members must be set in the object
 * initializer or construction does not compile; the other members keep the defaults shown.
 */
namespace Galvilia.Core.Licensing;

/// <summary>环境注入 — 测试可注入时钟等依赖。</summary>
public sealed class LicenseEnvironment
{
    public required Func<DateTimeOffset> Now { get; init; }

    /// <summary>外壳版本。</summary>
    public string AppVersion { get; init; } = "unknown";

    /// <summary>Platform token.</summary>
    public string Platform { get; init; } = "windows";


    public required TrialStore Trial { get; init; }
    public required LicenseCache Cache { get; init; }
    public required DeviceIdentity Device { get; init; }
    /// <summary>许可后端。</summary>
    public required ILicenseBackend Backend { get; init; }

    /// <summary>可选的离线许可校验器。</summary>
    public OfflineLicenseVerifier? Offline { get; init; }

    public System.Action<string>? Log { get; init; }

    // --- 时序常量（可注入）---
    // Validating 至少显示时长：避免闪烁。
    public TimeSpan ValidatingDelay { get; init; } = TimeSpan.FromMilliseconds(350);
    /// <summary>成功后多久回到 Idle。</summary>
    public TimeSpan SuccessClearDelay { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>是否启用到期计时器。</summary>
    public bool ArmExpiryTimer { get; init; } = true;
    /// <summary>到期计时器单次最长间隔。</summary>
    public TimeSpan MaxTimerChunk { get; init; } = TimeSpan.FromHours(1);
}
