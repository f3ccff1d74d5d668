using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

using Registry = Microsoft.Win32.Registry;

namespace Galvilia.App.Services;

/// <summary>
/// The installed display drivers, for bug reports about rendering.
/// </summary>
public static class GpuDriverInfo
{
    /// <summary>
    /// The display-adapter device class; its numbered subkeys hold one entry per installed adapter.
    /// </summary>
    const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Description and version of each numbered display adapter entry, or "gpu-unknown" when none can be read.</summary>
    public static string Fingerprint()
    {
        var found = new List<string>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
            if (root is not null)
            {
                // Non-numeric subkeys such as Properties are skipped; the ordering keeps the
                // fingerprint stable between runs.
                foreach (var n in root.GetSubKeyNames().Where(n => n.All(char.IsDigit)).Order())
                {
                    using var k = root.OpenSubKey(n);
                    var desc = k?.GetValue("DriverDesc") as string;
                    var ver = k?.GetValue("DriverVersion") as string;
                    if (!string.IsNullOrEmpty(desc))
                    {
                        // A missing version still appears, as "name=".
                        found.Add(desc + "=" + ver);
                    }
                }
            }
        }
        catch (Exception)
        {
            // An unreadable registry must not cost the rest of the report.
        }
        // Example with two adapters: "A=1.0;B=2.0".
        return found.Count > 0 ? string.Join(";", found) : "gpu-unknown";
    }
}
