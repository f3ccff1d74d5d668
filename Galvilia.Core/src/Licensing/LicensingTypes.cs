using Galvilia.Core.Localization;

namespace Galvilia.Core.Licensing;

/// <summary>
/// One protected place a licensing string is kept. Read gives null when nothing was written, or
/// when reading failed, which LastError then tells; Write gives false on failure.
/// </summary>
public interface IProtectedSlot
{
    /// <summary>Where the slot lives, for logs.</summary>
    string Name { get; }
    string? LastError { get; }
    string? Read();
    bool Write(string value);
}

/// <summary>
/// The licence server. Throws <see cref="LicenseException"/> for a refusal, an unusable answer, or a server that
/// can't be reached (code <c>network_error</c>): activation catches only that type.
/// </summary>
public interface ILicenseBackend
{
    Task<LicenseStatus> GetStatusAsync(string hwid);

    /// <param name="onConnectionStatus">Told what the connection is doing while the redeem runs.</param>
    Task<LicenseRedeemResult> RedeemAsync(
        string key, string hwid, string platform, string installationId, Action<string>? onConnectionStatus);
}

/// <summary>A verified offline licence.</summary>
public sealed record OfflineLicense(string LicenseType, bool IsLifetime);

public enum OfflineLicenseError
{
    /// <summary>No usable public key to verify codes with.</summary>
    InvalidPublicKey,
    /// <summary>The code is cut short or not in the offline code's shape.</summary>
    Malformed,
    /// <summary>The code's signature was not made with the product's key.</summary>
    InvalidSignature,
    /// <summary>A genuine code, issued for another device.</summary>
    WrongDevice,
}

/// <summary>An offline licence or its verifier failed; <see cref="Reason"/> is the user-facing text.</summary>
public sealed class OfflineLicenseException(OfflineLicenseError error) : Exception($"offline licence: {error}")
{
    public OfflineLicenseError Error { get; } = error;

    public LocText Reason { get; } = error switch
    {
        OfflineLicenseError.InvalidPublicKey => LocText.L("暂时无法校验离线激活码，请联系客服。"),
        OfflineLicenseError.Malformed => LocText.L("离线激活码不完整，请把整段激活码完整复制后再试。"),
        OfflineLicenseError.WrongDevice => LocText.L("这组离线激活码不是为这台设备签发的，请用这台设备的申请码重新申请。"),
        _ => LocText.L("离线激活码无效，请确认输入是否正确。"),
    };
}
