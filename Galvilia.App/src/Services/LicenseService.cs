/*
 * Builds a LicenseManager from DPAPI-backed storage slots, a device identity, a backend verifier
 * and an optional offline verifier, then logs its startup state. Slots are spread over the
 * per-user data folder, the roaming application data folder and one registry root, and all of them
 * share one entropy string. If the offline verifier cannot be built, the failure is logged and the
 * manager runs without one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Galvilia.Core.Diagnostics;
using Galvilia.Core.Licensing;

namespace Galvilia.App.Services;

/// <summary>
/// Wires the licensing core to its storage slots, the device identity, the online backend and the offline verifier.
/// </summary>
public static class LicenseService
{
    const string RegistryRoot = @"Software\Galvilia\License";
    /// <summary>
    /// Passed to every slot below as DPAPI entropy.
    /// </summary>
    const string Entropy = "Galvilia.License.v1";

    /// <summary>
    /// Builds the license manager and logs its startup state.
    /// </summary>
    public static LicenseManager Create()
    {
        void Log(string m) => AppLog.Write("license", m);

        var localApp = Path.Combine(AppPaths.DataDir, "license");
        var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galvilia");

        // Installation ID slots: one in the registry, one file in the local license folder.
        var regSlots = (System.Collections.Generic.IReadOnlyList<IProtectedSlot>)new IProtectedSlot[] { new DpapiRegistrySlot(RegistryRoot, "InstallationId", Entropy), new DpapiFileSlot(Path.Combine(localApp, "installation.dat"), Entropy) };
        const string offlinePublicKey = "+1jf6Faj5HbvoREIuT26VQ5HDcSsUGf8h7A62yaewvc=";

        // Stays null when the constructor throws OfflineLicenseException, so the manager gets no
        // offline verifier.
        OfflineLicenseVerifier? offline = null;
        try
        {
            offline = new(offlinePublicKey);
        }
        catch (OfflineLicenseException ex)
        {
            Log("offline verifier unavailable: " + ex.Message);
        }

        // The trial state is kept in three places: a local file, a roaming file and the registry.
        var manager = new LicenseManager(new()
        {
            Now = () => DateTimeOffset.UtcNow,
            Trial = new(new IProtectedSlot[]
            {
                new DpapiFileSlot(Path.Combine(localApp, "trial.dat"), Entropy),
                new DpapiFileSlot(Path.Combine(roaming, "trial.dat"), Entropy),
                new DpapiRegistrySlot(RegistryRoot, "Trial", Entropy),
            }, Log),
            Cache = new(new DpapiFileSlot(Path.Combine(localApp, "license.dat"), Entropy), Log),
            Device = new(
                DeviceFingerprint.ReadMachineGuid,
                DeviceFingerprint.ReadCpuModel,
                DeviceFingerprint.NodeArch(RuntimeInformation.ProcessArchitecture),
                regSlots,
                new IProtectedSlot[]
                {
                    new DpapiRegistrySlot(RegistryRoot, "DeviceId", Entropy),
                    new DpapiFileSlot(Path.Combine(localApp, "device.dat"), Entropy),
                }),
            Backend = new LicenseVerifier(null, null, null),
            Offline = offline,
            AppVersion = AppVersion(),
            Log = Log,
        });
        // One line with the resolved device ID, activation and trial state.
        Log($"startup: hwid={manager.Hwid} activated={manager.IsActivated} trialActive={manager.IsTrialActive} trialDays={manager.TrialDaysRemaining} nextCheck={manager.NextTrialCheck}");
        return manager;
    }

    /// <summary>
    /// The product version without the build-metadata suffix of the informational version.
    /// </summary>
    static string AppVersion()
    {
        // A missing attribute yields "unknown", which has no '+' and is returned unchanged.
        var informational = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        var plus = informational.IndexOf('+');
        // For example, "1.4.0+abc123" has '+' at index 5, so the result is "1.4.0".
        return plus < 0 ? informational : informational[..plus];
    }
}
