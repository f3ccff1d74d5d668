using System.Runtime.InteropServices;
using Galvilia.Core.Import;
using Microsoft.Win32.SafeHandles;

namespace Galvilia.Core.Watch;

/// <summary>
/// 감시 폴더의 경로 규칙: 하위 폴더 찾기(이름이 바뀌면 파일 id로 따라감), 파일 id, 포함 관계,
/// 후보 파일·쓰기 잠금 판정, 출력 폴더의 상대 경로 미러링, 원본을 처리 완료 폴더로 옮기기.
/// 경로 비교는 대소문자를 가리지 않는다.
/// </summary>
public static class WatchPathRules
{
    /// <summary>
    /// Found: the folder is there under its name (or its id). Renamed: the folder with the recorded id
    /// now has another name. Absent: nothing holds the name, so it can be created. Conflict: a file
    /// holds the name, so the folder can neither be found nor created.
    /// </summary>
    public enum ResolutionKind { Found, Renamed, Absent, Conflict }

    public sealed record Resolution(ResolutionKind Kind, string? Path = null, string? NewName = null);

    /// <summary>
    /// A recorded file id wins over the name, so a folder renamed inside the workspace is followed;
    /// without an id match the name decides.
    /// </summary>
    public static Resolution ResolveSubdirectory(string workspace, WatchSubdirectory subdirectory)
    {
        if (subdirectory.FileId is { } id)
        {
            foreach (var dir in Directory.EnumerateDirectories(workspace))
            {
                if (FileId(dir) != id) continue;
                var name = Path.GetFileName(dir);
                return string.Equals(name, subdirectory.Name, StringComparison.OrdinalIgnoreCase)
                    ? new(ResolutionKind.Found, dir)
                    : new(ResolutionKind.Renamed, dir, name);
            }
        }
        var path = Path.Combine(workspace, subdirectory.Name);
        if (Directory.Exists(path)) return new(ResolutionKind.Found, path);
        return File.Exists(path) ? new(ResolutionKind.Conflict) : new(ResolutionKind.Absent, path);
    }

    /// <summary>
    /// Volume serial number + file index of a file or folder, or null when it can't be read (and
    /// always off Windows, where the program keeps to paths).
    /// </summary>
    public static string? FileId(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Backup semantics lets CreateFile open a directory; no access right is asked for, and
        // every share mode is granted, so the look never disturbs a writer.
        using var handle = CreateFileW(path, 0, FileShare.ReadWrite | FileShare.Delete, 0, FileMode.Open, BackupSemantics, 0);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info)) return null;
        return $"{info.VolumeSerialNumber:X8}-{info.FileIndexHigh:X8}{info.FileIndexLow:X8}";
    }

    /// <summary>
    /// Only local NTFS and ReFS keep a file's id across renames and reboots; FAT, exFAT and network
    /// shares may hand out new ones, so ids there are not trusted.
    /// </summary>
    public static bool HasStableFileIds(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
            return drive.DriveType != DriveType.Network && drive.DriveFormat is "NTFS" or "ReFS";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The full path split into its folder names (the drive first on Windows); null for a path that can't be made full.</summary>
    public static string[]? CanonicalComponents(string path)
    {
        try
        {
            return Path.GetFullPath(path).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    public static bool IsContainedOrEqual(string[] components, string[] prefix)
        => components.Length >= prefix.Length
           && prefix.Select((p, i) => string.Equals(p, components[i], StringComparison.OrdinalIgnoreCase)).All(x => x);

    public static bool IsContainedOrEqual(string path, string prefix)
        => CanonicalComponents(path) is { } c && CanonicalComponents(prefix) is { } p && IsContainedOrEqual(c, p);

    /// <summary>
    /// A readable media extension (lowercase, no dot, as in <see cref="MediaFolderScanner.ReadableExtensions"/>),
    /// and for the extensions that need it, content that really is MPEG-TS.
    /// </summary>
    public static bool IsCandidateFile(string path, IReadOnlySet<string> readableExtensions)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return readableExtensions.Contains(ext)
               && (!MediaFolderScanner.ContentSniffedExtensions.Contains(ext) || MediaFolderScanner.LooksLikeMpegTs(path));
    }

    /// <summary>
    /// True while another program holds the file open for writing: reading it while denying others
    /// write access fails with a sharing violation then. A file that is gone is not locked.
    /// </summary>
    public static bool IsLockedByWriter(string path)
    {
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// The folder names between <paramref name="root"/> and the file (empty for a file directly in
    /// it); null when the file doesn't lie under the root.
    /// </summary>
    public static string[]? RelativeDirectoryComponents(string file, string root)
    {
        if (CanonicalComponents(file) is not { } f || CanonicalComponents(root) is not { } r
            || f.Length <= r.Length || !IsContainedOrEqual(f, r))
            return null;
        return f[r.Length..^1];
    }

    /// <summary>The output folder that mirrors the file's place under the inbox; the output root when it lies elsewhere.</summary>
    public static string MirroredDirectory(string file, string inbox, string output)
        => (RelativeDirectoryComponents(file, inbox) ?? []).Aggregate(output, Path.Combine);

    /// <summary>
    /// Moves the file into <paramref name="directory"/> without overwriting: a taken name gets a
    /// "-2"-style free one (<see cref="Convert.OutputNaming.UniquePath"/>). Returns the destination, or
    /// null (logged) when the move fails.
    /// </summary>
    public static string? MoveIntoDirectory(string file, string directory, Action<string> log)
    {
        var destination = Convert.OutputNaming.UniquePath(directory, Path.GetFileNameWithoutExtension(file),
            Path.GetExtension(file).TrimStart('.'), p => File.Exists(p) || Directory.Exists(p));
        try
        {
            File.Move(file, destination, overwrite: false);
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("move " + file + " -> " + destination + " failed: " + ex.Message);
            return null;
        }
    }

    private const int BackupSemantics = 0x02000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public uint CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh, FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security,
        FileMode mode, int flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation info);
}
