using System.IO;
using System.Security;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Licensing;

/// <summary>
/// One DPAPI-protected string stored in a file, the file-side twin of <see cref="DpapiRegistrySlot"/>.
///
/// <para>The file holds only the ciphertext, tied to the current Windows user and to the entropy, so a copy
/// taken to another account or machine reads as an error, never as a value.</para>
/// </summary>
public sealed class DpapiFileSlot(string path, string entropy) : IProtectedSlot
{
    public string Name => path;
    public string? LastError { get; private set; }

    public string? Read()
    {
        try
        {
            // A missing file is "never set": null with LastError left as it was.
            if (!File.Exists(path)) return null;
            return System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(path), entropy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or CryptographicUnavailableException)
        {
            LastError = "read: " + ex.Message;
            return null;
        }
    }

    public bool Write(string value)
    {
        try
        {
            var bytes = Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(value), entropy);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Written beside the target and moved over it, so a crash mid-write leaves the old value whole.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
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
