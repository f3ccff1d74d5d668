using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Runtime.Versioning;
using System.Security;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Licensing;

/// <summary>
/// One DPAPI-protected string stored at an HKCU registry value.
///
/// <para>Why the registry and not just a file: the data lives OUTSIDE the install
/// folder, so an uninstall or an auto-update that wipes that folder leaves it
/// intact. DPAPI ties the ciphertext to the current Windows user profile, so the
/// value is unreadable even if someone lifts the registry hive to another
/// machine. Windows-only — guarded by the attribute below.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiRegistrySlot(string subKey, string valueName, string entropy) : IProtectedSlot
{
    /// <summary>
    /// The entropy string is passed to every Protect and Unprotect call, so a value written with
    /// one entropy cannot be read back with another.
    /// </summary>
    private readonly string _subKey = subKey, _valueName = valueName, _entropy = entropy;

    public string Name => $@"HKCU\{_subKey}\{_valueName}";
    public string? LastError { get; private set; }

    public string? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKey);
            // A missing key, a missing value, or a value that is not binary all read as "never
            // set": the result is null and LastError is left as it was.
            if (key?.GetValue(_valueName) is not byte[] bytes) return null; // never set — not an error
            return Encoding.UTF8.GetString(Dpapi.Unprotect(bytes, _entropy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or CryptographicUnavailableException)
        {
            // Failures are swallowed and only recorded, so callers tell an error from an absent
            // value by checking LastError after a null result.
            LastError = "read: " + ex.Message;
            return null;
        }
    }

    public bool Write(string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_subKey, writable: true);
            key.SetValue(_valueName, Dpapi.Protect(Encoding.UTF8.GetBytes(value), _entropy), RegistryValueKind.Binary);
            // A successful write clears the earlier error, but a successful read never does.
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or CryptographicUnavailableException)
        {
            LastError = "write: " + ex.Message;
            return false;
        }
    }
}
