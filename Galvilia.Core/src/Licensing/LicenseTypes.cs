using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

/// <summary>
/// Serializable mirror of the backend's licence status.
/// </summary>
public sealed record LicenseStatus(
    bool IsPro,
    string? PlanType,
    bool? IsLifetime,
    string? ExpiresAt,
    int? DaysRemaining,
    string? StatusText);

/// <summary>
/// Unlike LicenseStatus, every field here may be missing, and callers supply the defaults for
/// absent values.
/// </summary>
public sealed record LicenseRedeemResult(
    bool? IsPro,
    string? PlanType,
    bool? IsLifetime,
    string? ExpiresAt,
    string? StatusText);

/// <summary>
/// A backend rejection with its stable error code and user-facing reason.
/// <see cref="CanUseOfflineFallback"/> is true when the failure is about
/// reaching the server rather than the server refusing the key, so a host's
/// Settings page can offer the offline activation-code path.
/// </summary>
public sealed class LicenseException : Exception
{
    public LicenseException(int statusCode, string? code, string message, bool invalidResponse = false)
        : this(statusCode, code, () => message, invalidResponse)
    {
    }

    /// <summary>
    /// The message is taken as a delegate so that Reason can produce it again later, presumably in
    /// the current language. The base Message captures it only once, at construction time.
    /// </summary>
    public LicenseException(int statusCode, string? code, Func<string> message, bool invalidResponse = false)
        : base(message())
    {
        StatusCode = statusCode;
        Code = code;
        IsInvalidResponse = invalidResponse;
        Reason = LocText.Of(message);
    }

    public int StatusCode { get; }
    public string? Code { get; }
    public bool IsInvalidResponse { get; }
    public LocText Reason { get; }

    /// <summary>
    /// Status 500 and above counts as the server being unreachable. A 4xx means the server refused,
    /// so no offline fallback is offered.
    /// </summary>
    public bool CanUseOfflineFallback =>
        IsInvalidResponse || Code == "network_error" || StatusCode >= 500;

    /// <summary>
    /// The status code is -1 because no usable HTTP answer exists.
    /// </summary>
    public static LicenseException InvalidResponse() =>
        new(-1, null, () => Loc.L("授权服务器暂时无法使用，请稍后重试。"), invalidResponse: true);

    /// <summary>Maps a backend error code string to user-facing wording.</summary>
    public static LicenseException Server(int statusCode, string? code, string? serverMessage)
    {
        return new LicenseException(statusCode, code, () =>
        {
            return code switch
            {
                "invalid_code" => Loc.L("找不到这组激活码，或已被停用，请确认输入是否正确。"),
                "device_limit_reached" => Loc.L("这组激活码已达到可绑定的设备数量上限。"),
                "device_already_activated" => Loc.L("这台设备已绑定其他授权码，请先解绑当前设备，再重新输入新的激活码。"),
                "unknown_product" => Loc.L("授权验证出错，请联系客服。"),
                "network_error" => Loc.L("无法连接到授权服务器，请检查网络后重试。"),
                "not_found" => Loc.L("授权服务器上没有找到这台设备的记录。"),
                "installation_mismatch" => Loc.L("这台设备的授权记录与服务器不一致，无法自助解绑，请联系客服。"),
                "invalid_request" => Loc.L("请求参数不完整，请重启 App 后重试。"),
                null => serverMessage ?? Loc.L("授权验证失败。"),
                _ => Loc.Lf("{0}（错误码：{1}）", serverMessage ?? Loc.L("授权验证失败。"), code)
            };
        });
    }
}
