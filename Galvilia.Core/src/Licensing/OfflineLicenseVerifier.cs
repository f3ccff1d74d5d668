using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Galvilia.Core.Licensing;

/// <summary>
/// Checks offline activation codes: <c>GALVILIA-OFFLINE-{payload}.{signature}</c>, both base64url, where the
/// payload is the JSON <c>{"hwid","licenseType","isLifetime"}</c> and the signature is the vendor's Ed25519
/// signature over the payload bytes. Only the public key is here, so codes can be checked but never made.
/// </summary>
public sealed class OfflineLicenseVerifier
{
    public const string Prefix = "GALVILIA-OFFLINE-";

    private readonly Ed25519PublicKeyParameters publicKey;

    /// <param name="publicKeyBase64">The vendor's 32-byte Ed25519 public key, base64.</param>
    /// <exception cref="OfflineLicenseException"><see cref="OfflineLicenseError.InvalidPublicKey"/> when it is not one.</exception>
    public OfflineLicenseVerifier(string publicKeyBase64)
    {
        try
        {
            publicKey = new Ed25519PublicKeyParameters(System.Convert.FromBase64String(publicKeyBase64));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            throw new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey);
        }
    }

    /// <summary>Whether a typed key is meant as an offline code (the rest are online licence keys).</summary>
    public static bool IsOfflineCode(string code) => code.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The licence a code grants this device.</summary>
    /// <exception cref="OfflineLicenseException">Malformed, InvalidSignature or WrongDevice.</exception>
    public OfflineLicense Verify(string code, string hwid)
    {
        var body = code.Trim();
        var dot = body.LastIndexOf('.');
        if (!IsOfflineCode(body) || dot < Prefix.Length) throw new OfflineLicenseException(OfflineLicenseError.Malformed);
        byte[] payload, signature;
        try
        {
            payload = Base64Url.DecodeFromChars(body.AsSpan(Prefix.Length, dot - Prefix.Length));
            signature = Base64Url.DecodeFromChars(body.AsSpan(dot + 1));
        }
        catch (FormatException)
        {
            throw new OfflineLicenseException(OfflineLicenseError.Malformed);
        }
        if (payload.Length == 0 || signature.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize)
            throw new OfflineLicenseException(OfflineLicenseError.Malformed);

        var signer = new Ed25519Signer();
        signer.Init(false, publicKey);
        signer.BlockUpdate(payload, 0, payload.Length);
        if (!signer.VerifySignature(signature)) throw new OfflineLicenseException(OfflineLicenseError.InvalidSignature);

        JsonObject? obj;
        try { obj = JsonNode.Parse(payload) as JsonObject; }
        catch (JsonException) { obj = null; }
        if (obj?["hwid"] is not JsonValue h || !h.TryGetValue<string>(out var licensedHwid)
            || obj["licenseType"] is not JsonValue t || !t.TryGetValue<string>(out var licenseType))
            throw new OfflineLicenseException(OfflineLicenseError.Malformed);
        // The hwid is inside the signed bytes, so a code cannot be moved to another device.
        if (!string.Equals(licensedHwid, hwid, StringComparison.OrdinalIgnoreCase))
            throw new OfflineLicenseException(OfflineLicenseError.WrongDevice);
        var lifetime = obj["isLifetime"] is JsonValue l && l.TryGetValue<bool>(out var isLifetime) && isLifetime;
        return new OfflineLicense(licenseType, lifetime);
    }
}

/// <summary>
/// The request code a user sends the vendor when online activation can't reach the server:
/// <c>GALVILIA-REQUEST-</c> + base64url of <c>{"version":1,"hwid","appVersion"}</c>. The vendor signs an offline
/// code for that hwid.
/// </summary>
public static class OfflineActivationRequestCode
{
    public const string Prefix = "GALVILIA-REQUEST-";

    public static string Make(string hwid, string appVersion) => Prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
        new JsonObject { ["version"] = 1, ["hwid"] = hwid, ["appVersion"] = appVersion }.ToJsonString()));
}
