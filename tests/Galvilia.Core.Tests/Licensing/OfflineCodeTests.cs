/*
 * Checks offline licence codes, which are a prefix, a base64url JSON payload naming the device
 * hwid and licence type, a dot, and a base64url signature. Codes that are malformed, carry a
 * signature no key made, or meet an unusable public key are rejected with their reason. Such a
 * rejection leaves access unchanged, writes no licence cache and contacts no server. A stored code
 * that fails verification grants nothing, and the launch check still goes to the server.
 */
using System.Buffers.Text;
using System.Text;
using Galvilia.Core.Licensing;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.Licensing;

public class OfflineCodeTests
{
    /// <summary>A well-formed offline code for <paramref name="hwid"/> whose signature is <paramref name="signature"/>
    /// bytes that no key signed.</summary>
    private static string Unsigned(string hwid, byte[] signature) => OfflineLicenseVerifier.Prefix
        + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($"{{\"hwid\":\"{hwid}\",\"licenseType\":\"lifetime\",\"isLifetime\":true}}"))
        + "." + Base64Url.EncodeToString(signature);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_malformed_or_unsigned_offline_code_is_rejected_with_its_reason_and_access_stays(bool trialOver)
    {
        using var rig = new LicenseRig();
        // With the trial ended, the manager starts without pro access. Running both cases checks
        // that a failed code neither grants access nor takes it away.
        if (trialOver) rig.EndTrial();
        using var manager = rig.Manager();

        // This code has no dot and therefore no signature part, so it is expected to fail as
        // Malformed.
        await manager.ActivateAsync(OfflineLicenseVerifier.Prefix + "eyJod2lkIjoi");
        Assert.Equal(ActivationPhaseKind.Failed, manager.Phase.Kind);
        Assert.Equal(new OfflineLicenseException(OfflineLicenseError.Malformed).Reason.ToString(), manager.Phase.Message);

        // Sixty-four zero bytes give the signature the right shape but no key made them, so the
        // failure moves from Malformed to InvalidSignature.
        await manager.ActivateAsync(Unsigned(manager.Hwid, new byte[64]));
        Assert.Equal(ActivationPhaseKind.Failed, manager.Phase.Kind);
        Assert.Equal(new OfflineLicenseException(OfflineLicenseError.InvalidSignature).Reason.ToString(), manager.Phase.Message);

        Assert.Equal(!trialOver, manager.HasProAccess);
        Assert.False(manager.IsActivated);
        Assert.False(manager.CanRequestOfflineActivation);
        Assert.Null(rig.Slot("license.dat").Read());
    }

    [Theory]
    [InlineData("e$J9.AAAA")]
    [InlineData("32")]
    public void Codes_with_bad_base64_or_a_short_signature_are_malformed(string shape)
    {
        const string hwid = "0123456789abcdef0123456789abcdef";
        // The "32" case builds a well-formed code whose 32-byte signature is too short. The other
        // case keeps leading spaces and the prefix to show that IsOfflineCode still recognises it,
        // while '$', which is not in the base64url alphabet, breaks decoding.
        var code = shape == "32" ? Unsigned(hwid, new byte[32]) : "  galvilia-offline-" + shape;
        Assert.True(OfflineLicenseVerifier.IsOfflineCode(code));

        var error = Assert.Throws<OfflineLicenseException>(() => new OfflineLicenseVerifier(LicenseRig.ProductPublicKey).Verify(code, hwid));
        Assert.Equal(OfflineLicenseError.Malformed, error.Error);
    }

    [Fact]
    public async Task Without_a_usable_public_key_every_offline_code_fails_and_nothing_goes_to_the_server()
    {
        Assert.Equal(OfflineLicenseError.InvalidPublicKey,
            Assert.Throws<OfflineLicenseException>(() => new OfflineLicenseVerifier("not a key")).Error);
        Assert.Equal(OfflineLicenseError.InvalidPublicKey,
            Assert.Throws<OfflineLicenseException>(() => new OfflineLicenseVerifier(System.Convert.ToBase64String(new byte[16]))).Error);

        using var server = new LicenseServer();
        using var rig = new LicenseRig();
        // offline: false leaves the manager with no offline verifier, so the code fails as
        // InvalidPublicKey. server.Requests staying 0 shows that an offline-shaped code is not
        // sent online.
        using var manager = rig.Manager(new LicenseVerifier(null, new Uri(server.BaseUrl), null), offline: false);
        await manager.ActivateAsync(Unsigned(manager.Hwid, new byte[64]));

        Assert.Equal(new OfflineLicenseException(OfflineLicenseError.InvalidPublicKey).Reason.ToString(), manager.Phase.Message);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task A_stored_offline_code_that_does_not_verify_grants_nothing_and_the_server_is_still_asked()
    {
        using var server = new LicenseServer();
        using var rig = new LicenseRig();
        rig.EndTrial();
        // A throwaway manager yields the hwid that this rig's device data produces. It is disposed
        // before the second manager is built over the same slots.
        var probe = rig.Manager();
        var hwid = probe.Hwid;
        probe.Dispose();
        // The cached code names the right hwid but is unsigned, so only the signature check can
        // reject it.
        new LicenseCache(rig.Slot("license.dat")).Save(LicenseCacheData.Empty with { OfflineCode = Unsigned(hwid, new byte[64]) });

        using var manager = rig.Manager(new LicenseVerifier(null, new Uri(server.BaseUrl), null));
        await manager.RefreshStatusOnLaunchAsync();

        Assert.False(manager.IsActivated);
        Assert.False(manager.HasProAccess);
        Assert.Equal(1, server.Requests);
    }
}
