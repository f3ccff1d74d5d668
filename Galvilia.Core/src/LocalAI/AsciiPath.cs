using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Gives native code a path with only ASCII characters for a file whose own path
/// holds others: the 8.3 short name when there is an ASCII one, otherwise a hard
/// link or copy under a shared ascii-cache folder.
/// </summary>
public static class AsciiPath
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetShortPathName(
        string longPath, StringBuilder shortPath, int bufferSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string newFile, string existingFile, IntPtr security);

    public static bool IsAscii(string s) => s.All(c => c < 128);

    /// <summary>Fixed under the common application data folder rather than beside the
    /// file, so the path handed to native code doesn't depend on a user's folder name.</summary>
    public static string CacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Galvilia", "ascii-cache");

    /// <summary>
    /// Deletes the cached copies with the given file names from every ascii-cache folder.
    /// Resolve reuses a cached copy whenever the lengths match, so a new file of the same
    /// size would otherwise be shadowed by the stale copy.
    /// </summary>
    public static void Forget(IEnumerable<string> fileNames, Action<string>? log)
    {
        if (!Directory.Exists(CacheRoot))
        {
            return;
        }
        foreach (string name in fileNames)
        {
            // Searches every cacheSub folder, because the same model file name can be cached under
            // more than one folder.
            foreach (string hit in Directory.EnumerateFiles(CacheRoot, name, SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(hit);
                    log?.Invoke($"ascii-cache removed {hit}");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    log?.Invoke($"ascii-cache remove failed {hit}: {e.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Returns a path with only ASCII characters for the file: the path itself, its
    /// short name, or a hard link (copy when linking fails) under CacheRoot/cacheSub.
    /// </summary>
    public static string Resolve(string path, string cacheSub)
    {
        if (IsAscii(path))
        {
            return path;
        }
        if (OperatingSystem.IsWindows())
        {
            var sb = new StringBuilder(1024);
            // The return value is the needed length, including the terminator, when the buffer is
            // too small. That is why n must also be below the capacity.
            int n = GetShortPathName(path, sb, sb.Capacity);
            // A short path can still carry non-ASCII characters when 8.3 names are off
            // or the short name keeps them.
            if (n > 0 && n < sb.Capacity && IsAscii(sb.ToString()))
            {
                return sb.ToString();
            }
        }
        string cacheDir = Path.Combine(CacheRoot, cacheSub);
        // The common application data folder itself can hold non-ASCII characters; then no ASCII
        // location exists.
        if (!IsAscii(cacheDir))
        {
            throw new IOException($"no ASCII location for {path}");
        }
        Directory.CreateDirectory(cacheDir);
        string fileName = Path.GetFileName(path);
        // A non-ASCII file name becomes "file", a hash of its full path and its extension, so
        // two such files in one cacheSub get separate destinations.
        string destination = Path.Combine(cacheDir, IsAscii(fileName) ? fileName : $"file-{System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16]}{Path.GetExtension(path)}");
        var source = new FileInfo(path);
        var existing = new FileInfo(destination);
        if (existing.Exists && existing.Length == source.Length)
        {
            // A cached file of the same size is taken as current.
            return destination;
        }
        if (existing.Exists)
        {
            existing.Delete();
        }
        // Hard linking is tried first to avoid copying large model files; it fails across volumes,
        // and the copy takes over then.
        if (!OperatingSystem.IsWindows() || !CreateHardLink(destination, path, IntPtr.Zero))
        {
            File.Copy(path, destination, overwrite: true);
        }
        return destination;
    }
}
