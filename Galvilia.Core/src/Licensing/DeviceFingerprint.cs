/*
 * Derives a stable hardware id for licensing by joining a primary id (the MachineGuid, or a
 * persisted fallback id), the CPU model and the architecture into a pipe-separated fingerprint.
 * That fingerprint is hashed with SHA-256 and cut to 32 lowercase hex characters.
 * DeviceFingerprint holds the pure helpers and the registry readers. DeviceIdentity calls them
 * through injected delegates, computes the hwid once under a lock and keeps ids in sets of
 * persistence slots.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Galvilia.Core.Licensing;

/// <summary>
/// 设备指纹:
///   primaryId = 'win-machineguid:' + MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography)
///   指纹: '{primaryId}|{cpuModel}|win32|{arch}'
///   hwid  = 指纹 SHA-256 的小写十六进制前 32 位
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>修剪后返回；空值及 none/unknown/default string/to be filled/全零等噪声值返回空串。</summary>
    public static string? CleanId(string? value)
    {
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0) return "";
        string key = trimmed.ToLowerInvariant();
        // Dashes and braces are stripped only for the all-zero test, so "{00000000-0000-...}"
        // reduces to zeros; a value that passes is returned in its original trimmed form.
        string digits = key.Replace("-", "").Replace("{", "").Replace("}", "");
        // The Length > 0 guard matters: input made only of dashes or braces strips to an empty
        // string, on which All would return true.
        bool noise = key == "none" || key == "unknown" || key == "default string"
            || key.Contains("to be filled")
            // All-zero ids (BIOS/MachineGuid unset) would collapse every such machine to one hwid.
            || (digits.Length > 0 && digits.All(c => c == '0'));
        return noise ? "" : trimmed;
    }

    /// <summary>纯组合: '{primaryId}|{cpuModel}|win32|{arch}'。</summary>
    public static string Compose(string primaryId, string cpuModel, string arch)
        => $"{primaryId}|{cpuModel}|win32|{arch}";

    /// <summary>主标识: 'win-machineguid:' + MachineGuid。</summary>
    public static string PrimaryIdFromMachineGuid(string machineGuid) => $"win-machineguid:{machineGuid}";

    /// <summary>hwid = SHA-256(指纹) 的小写十六进制前 32 位。</summary>
    public static string Hwid(string fingerprint)
        => System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))
            .ToLowerInvariant()[..32];

    /// <summary>Node.js os.arch() 风格的架构名。</summary>
    public static string NodeArch(Architecture a) => a switch
    {
        Architecture.X64 => "x64",
        Architecture.X86 => "ia32",
        Architecture.Arm64 => "arm64",
        Architecture.Arm => "arm",
        _ => a.ToString().ToLowerInvariant(),
    };

    /// <summary>读取 HKLM\SOFTWARE\Microsoft\Cryptography 的 MachineGuid；无效或不可读时返回 null。</summary>
    [SupportedOSPlatform("windows")]
    public static string? ReadMachineGuid()
    {
        try
        {
            // Registry64 forces the 64-bit view, so a 32-bit process on 64-bit Windows reads the
            // real key rather than the WOW6432Node copy.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            string? value = CleanId(key?.GetValue("MachineGuid") as string);
            // Empty after cleaning, including placeholder and all-zero GUIDs, becomes null, so
            // callers see a single "no MachineGuid" value.
            return value is { Length: > 0 } ? value : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null; // An unreadable MachineGuid is reported as null, not thrown.
        }
    }

    /// <summary>CPU model from the ProcessorNameString registry value; empty when unavailable.</summary>
    [SupportedOSPlatform("windows")]
    public static string ReadCpuModel()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // The value is returned as read, without CleanId or trimming; a missing key or value
            // gives an empty string.
            return key?.GetValue("ProcessorNameString") as string ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return "";
        }
    }
}

/// <summary>设备标识：hwid 优先由 MachineGuid 派生，否则用备用标识槽中的持久值。
/// 持久值取第一个非空槽的值，都为空时新生成 GUID，并写回所有与之不同的槽；永不返回空值。
/// </summary>
public sealed class DeviceIdentity
{
    readonly Func<string?> _machineGuid;
    readonly Func<string?> _cpuModel;
    readonly string _arch;
    readonly IReadOnlyList<IProtectedSlot> _installationSlots;
    readonly IReadOnlyList<IProtectedSlot> _fallbackIdSlots;
    /// <summary>
    /// One lock shared by Hwid and InstallationId, so two Durable slot syncs never run at the same
    /// time.
    /// </summary>
    readonly object gate = new();

    /// <summary>
    /// Once set, this cached value is returned for the life of the instance, even if MachineGuid
    /// becomes readable later.
    /// </summary>
    string? hwid;

    /// <param name="machineGuid">MachineGuid 读取通道。</param>
    /// <param name="cpuModel">CPU 型号读取通道。</param>
    /// <param name="arch"><c>os.arch()</c> 风格架构名。</param>
    /// <param name="installationSlots">安装号的持久化槽。</param>
    /// <param name="fallbackIdSlots">无 MachineGuid 时备用标识的持久化槽。</param>
    public DeviceIdentity(
        Func<string?> machineGuid, Func<string?> cpuModel, string arch,
        IReadOnlyList<IProtectedSlot> installationSlots,
        IReadOnlyList<IProtectedSlot> fallbackIdSlots)
    {
        _machineGuid = machineGuid;
        _cpuModel = cpuModel;
        _arch = arch;
        _installationSlots = installationSlots;
        _fallbackIdSlots = fallbackIdSlots;
    }

    /// <summary>hwid（首次计算后缓存）：主标识为 "win-machineguid:..."，无 MachineGuid 时为 "fallback:" + 备用标识。</summary>
    public string Hwid
    {
        get
        {
            lock (gate)
            {
                if (hwid is not null) return hwid;
                string primaryId;
                string? mg = _machineGuid();
                if (mg is { Length: > 0 })
                {
                    primaryId = DeviceFingerprint.PrimaryIdFromMachineGuid(mg);
                }
                else
                {
                    string fb = Durable(_fallbackIdSlots);
                    primaryId = "fallback:" + fb;
                }
                // Example input to the hash: "win-machineguid:G|CPU name|win32|x64"; the
                // assignment inside the return both caches and returns the value.
                return hwid = DeviceFingerprint.Hwid(DeviceFingerprint.Compose(primaryId, _cpuModel(), _arch));
            }
        }
    }

    /// <summary>安装号：取已保存值或新生成，并写回所有槽，永不空。</summary>
    public string InstallationId()
    {
        lock (gate)
        {
            // Not cached: each call rereads every slot and rewrites any that differ.
            return Durable(_installationSlots);
        }
    }

    /// <summary>
    /// Takes the first slot, in list order, whose trimmed value is non-empty; e.g. slots [empty,
    /// "A1", "B2"] give "A1", and the first and third slots are rewritten to "A1". A fresh id is an
    /// uppercase hyphenated GUID, made only when every slot reads empty.
    /// </summary>
    static string Durable(IReadOnlyList<IProtectedSlot> slots)
    {
        string? saved = slots.Select(s => s.Read()?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        if (saved is null)
        {
            saved = Guid.NewGuid().ToString().ToUpperInvariant();
        }
        foreach (IProtectedSlot slot in slots)
        {
            if (slot.Read()?.Trim() != saved) slot.Write(saved);
        }
        return saved;
    }
}
