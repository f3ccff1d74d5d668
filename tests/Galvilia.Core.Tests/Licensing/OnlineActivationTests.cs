/*
 * Checks online activation against a local licence server. A refused key passes through the
 * Validating, Binding and Failed phases without granting access or writing the cache. An
 * unreachable server leads to an offline request code carrying the device hwid and app version.
 * Refusals map to status and error codes, and only network failures and a 503 allow the offline
 * fallback; the launch status check asks the server only once. The class joins the non-parallel
 * collection because it uses LicenseRig.Unreachable.
 */
using System.Buffers.Text;
using System.Text.Json.Nodes;
using Galvilia.Core.Licensing;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.Licensing;

[Collection("Unreachable licence server")]
public class OnlineActivationTests
{
    [Fact]
    public async Task The_licence_server_refuses_a_key_through_the_phases_and_no_access_is_gained()
    {
        using var server = new LicenseServer();
        using var rig = new LicenseRig();
        rig.EndTrial();
        using var manager = rig.Manager(new LicenseVerifier(null, new Uri(server.BaseUrl), null));
        // Phases must be attached before ActivateAsync so that every Changed event is recorded,
        // with repeated kinds folded into one entry.
        var phases = LicenseRig.Phases(manager);

        await manager.ActivateAsync("  GLV-7Q2M-K8PD-4XRT  ");

        Assert.Equal([ActivationPhaseKind.Validating, ActivationPhaseKind.Binding, ActivationPhaseKind.Failed], phases);
        Assert.Equal(LicenseException.Server(404, "invalid_code", null).Message, manager.Phase.Message);
        Assert.False(manager.HasProAccess);
        Assert.False(manager.IsActivated);
        Assert.False(manager.CanRequestOfflineActivation);
        Assert.Null(manager.ConnectionStatus);
        Assert.Equal(1, server.Requests);
        Assert.Null(rig.Slot("license.dat").Read());
    }

    [Fact]
    public async Task An_unreachable_server_offers_the_offline_request_code_for_this_device()
    {
        using var rig = new LicenseRig();
        // The default backend points at a loopback port that nothing listens on, and the trial is
        // still running, so access stays while activation fails.
        using var manager = rig.Manager();

        await manager.ActivateAsync("GLV-7Q2M-K8PD-4XRT");

        Assert.Equal(ActivationPhaseKind.Failed, manager.Phase.Kind);
        Assert.True(manager.CanRequestOfflineActivation);
        Assert.True(manager.HasProAccess);
        Assert.False(manager.IsActivated);
        var code = manager.OfflineActivationRequestCodeText();
        Assert.False(OfflineLicenseVerifier.IsOfflineCode(code));
        // The request code is the prefix followed by base64url JSON. Slicing off the prefix and
        // decoding gives the fields compared with the manager's values.
        var request = JsonNode.Parse(Base64Url.DecodeFromChars(code[OfflineActivationRequestCode.Prefix.Length..]))!;
        Assert.Equal(manager.Hwid, (string?)request["hwid"]);
        Assert.Equal("1.4.2", (string?)request["appVersion"]);

        // ResetFailure returns the phase to Idle and withdraws the offline offer.
        manager.ResetFailure();
        Assert.Equal(ActivationPhaseKind.Idle, manager.Phase.Kind);
        Assert.False(manager.CanRequestOfflineActivation);
    }

    [Theory]
    [InlineData("refuses", "A1B2-C3D4", 404, "invalid_code", false)]
    [InlineData("fails 503", "A1B2-C3D4", 503, null, true)]
    [InlineData("down", "A1B2-C3D4", 0, "network_error", true)]
    [InlineData("no address", "A1B2-C3D4", 0, "network_error", true)]
    public async Task Refusals_map_to_their_codes_and_only_an_unreachable_server_offers_the_fallback(
        string server, string installationId, int status, string? code, bool fallback)
    {
        using var stand = new LicenseServer { FailWith = server == "fails 503" ? 503 : 0 };
        // There are four cases: the local server refusing with 404 invalid_code, the local server
        // failing every request with 503, a loopback port nothing listens on, and a null address.
        // Status 0 with network_error means no HTTP answer came back.
        var address = server switch { "down" => LicenseRig.Unreachable(), "no address" => null, _ => new Uri(stand.BaseUrl) };
        var told = new List<string>();

        var refusal = await Assert.ThrowsAsync<LicenseException>(() => new LicenseVerifier(null, address, null)
            .RedeemAsync("GLV-7Q2M-K8PD-4XRT", "0123456789abcdef0123456789abcdef", "windows", installationId, told.Add));

        Assert.Equal((status, code, fallback), (refusal.StatusCode, refusal.Code, refusal.CanUseOfflineFallback));
        // The log callback is expected to receive something whenever an address exists, and
        // nothing when the address is null.
        Assert.Equal(server != "no address", told.Count > 0);
    }

    [Fact]
    public async Task The_launch_status_check_runs_once_and_a_refusal_keeps_the_state()
    {
        using var server = new LicenseServer();
        using var rig = new LicenseRig();
        using var manager = rig.Manager(new LicenseVerifier(null, new Uri(server.BaseUrl), null));

        await manager.RefreshStatusOnLaunchAsync();
        // The second call must not reach the server, so Requests stays at 1.
        await manager.RefreshStatusOnLaunchAsync();

        Assert.Equal(1, server.Requests);
        // The local server answers the status check with 404 not_found. That refusal is logged as
        // a skipped refresh and leaves the trial and the cache untouched.
        Assert.Contains(rig.Log, l => l.StartsWith("status refresh skipped: ") && l.Contains(LicenseException.Server(404, "not_found", null).Message));
        Assert.True(manager.IsTrialActive);
        Assert.False(manager.IsActivated);
        Assert.Null(rig.Slot("license.dat").Read());
    }
}
