/*
 * Encrypts and decrypts byte arrays with the Windows data protection API, bound to the current
 * user plus a caller-supplied entropy string. Protect and Unprotect both go through Run. Run pins
 * the input and entropy arrays and wraps them in DataBlob structs for the crypt32 call. It then
 * copies the system-allocated output into a managed array and frees that output with LocalFree. A
 * non-Windows OS and a failed call both surface as CryptographicUnavailableException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Galvilia.Core.Translation;

/// <summary>
/// DPAPI —— Windows 系统自带的加解密，Key 存磁盘只存这个加密后的密文。
///
/// 用的是「当前 Windows 用户」作为密钥，所以换个账号解不开；密文离开这台电脑也毫无用处。
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Passed as the flags argument, so the call fails instead of showing any prompt.
    /// </summary>
    private const int UiForbidden = 1; // CRYPTPROTECT_UI_FORBIDDEN

    /// <summary>加密。entropy 是额外的盐 —— 不传的话，任何能以当前用户运行的程序都能把它解出来。</summary>
    public static byte[] Protect(byte[] data, string entropy) => Run(data, entropy, protect: true);

    /// <summary>解密。换了 Windows 用户 / 重装系统 / 密文文件损坏都会失败，调用方要能承受这个失败。</summary>
    public static byte[] Unprotect(byte[] data, string entropy) => Run(data, entropy, protect: false);

    private static byte[] Run(byte[] data, string entropy, bool protect)
    {
        // Checked before any handle is allocated, so the non-Windows path throws without pinning
        // anything.
        if (!OperatingSystem.IsWindows())
        {
            throw new CryptographicUnavailableException(Localization.Loc.L("DPAPI 只在 Windows 上可用"));
        }

        // Unprotect needs the same entropy string that Protect used, because its UTF-8 bytes are
        // part of what the data is bound to.
        var entropyBytes = Encoding.UTF8.GetBytes(entropy);
        // Pinning keeps both arrays from moving while their addresses sit in the blobs during the
        // native call.
        var inHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entHandle = GCHandle.Alloc(entropyBytes, GCHandleType.Pinned);

        try
        {
            var inBlob = new DataBlob { Size = data.Length, Data = inHandle.AddrOfPinnedObject() };
            var entBlob = new DataBlob { Size = entropyBytes.Length, Data = entHandle.AddrOfPinnedObject() };

            var ok = protect
                ? CryptProtectData(ref inBlob, "Galvilia", ref entBlob, nint.Zero, nint.Zero, UiForbidden, out var outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, ref entBlob, nint.Zero, nint.Zero, UiForbidden, out outBlob);

            // GetLastWin32Error is meaningful here because both imports declare SetLastError =
            // true.
            if (!ok)
            {
                throw new CryptographicUnavailableException(Localization.Loc.Lf("DPAPI {0}失败（Win32 错误 {1}）", protect ? Localization.Loc.L("加密") : Localization.Loc.L("解密"), Marshal.GetLastWin32Error()));
            }

            try
            {
                var result = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            }
            finally
            {
                // The output buffer is allocated by the system and is released here only after its
                // bytes have been copied out.
                LocalFree(outBlob.Data);
            }
        }
        finally
        {
            // Runs on every exit, including the throw after a failed call, so the pins never
            // outlive Run.
            inHandle.Free();
            entHandle.Free();
        }
    }

    /// <summary>
    /// Field order and sizes follow the native blob layout: a byte count, then a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data; // LPVOID
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob input, [MarshalAs(UnmanagedType.LPWStr)] string? description,
        ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob input, nint description,
        ref DataBlob entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint handle);
}

/// <summary>DPAPI 用不了（不是 Windows，或系统调用失败）。</summary>
public sealed class CryptographicUnavailableException(string message) : Exception(message);
