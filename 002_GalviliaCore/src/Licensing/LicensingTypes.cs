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
/// The licence server. Throws <see cref="LicenseException"/> for a refusal or an unusable answer,
/// <see cref="HttpRequestException"/> or <see cref="TaskCanceledException"/> when it can't be reached.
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
}

/// <summary>An offline licence or its verifier failed; <see cref="Reason"/> is the user-facing text.</summary>
public sealed class OfflineLicenseException(OfflineLicenseError error) : Exception($"offline licence: {error}")
{
    public OfflineLicenseError Error { get; } = error;

    public LocText Reason { get; } = error switch
    {
        OfflineLicenseError.InvalidPublicKey => LocText.L("暂时无法校验离线激活码，请联系客服。"),
        _ => LocText.L("离线激活码无效，请确认输入是否正确。"),
    };
}
