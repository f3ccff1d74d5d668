namespace Galvilia.Core.Import;

/// <summary>
/// What counts as a media file Galvilia can open, and the folder walk that collects them for a drop,
/// a batch scan or a watch folder. Extensions are lower case without the dot.
/// </summary>
public static class MediaFolderScanner
{
    /// <summary>The extensions of the Convert panel's file picker: video containers, then audio.</summary>
    public static IReadOnlySet<string> ReadableExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "m4v", "mkv", "avi", "webm", "ts", "m2ts", "flv", "wmv", "mpg", "mpeg", "3gp",
        "mp3", "m4a", "aac", "wav", "flac", "ogg", "opus",
    };

    /// <summary>Extensions other files share (.ts is also TypeScript source), accepted only when the
    /// content really is MPEG-TS.</summary>
    public static IReadOnlySet<string> ContentSniffedExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ts" };

    /// <summary>True when the file starts with MPEG transport stream packets: the 0x47 sync byte every
    /// 188 bytes (or every 192, the timestamped M2TS form) for three packets in a row.</summary>
    public static bool LooksLikeMpegTs(string path)
    {
        const int packets = 3;
        var head = new byte[192 * (packets + 1)];
        int read;
        try
        {
            using var stream = File.OpenRead(path);
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }

        foreach (var size in new[] { 188, 192 })
        {
            // The first sync byte may sit anywhere in the first packet (the M2TS prefix, a cut capture).
            for (var start = 0; start < size; start++)
            {
                var synced = true;
                for (var p = 0; p < packets && synced; p++)
                {
                    var at = start + p * size;
                    synced = at < read && head[at] == 0x47;
                }
                if (synced) return true;
            }
        }
        return false;
    }

    /// <summary>Dropped paths split into existing folders and everything else (files, or paths that
    /// the intake will report as missing), each in the order given.</summary>
    public static (IReadOnlyList<string> folders, IReadOnlyList<string> files) Split(IEnumerable<string> paths)
    {
        var folders = new List<string>();
        var files = new List<string>();
        foreach (var path in paths) (Directory.Exists(path) ? folders : files).Add(path);
        return (folders, files);
    }

    /// <summary>
    /// The media files in <paramref name="folder"/> (and its subfolders when <paramref name="recurse"/>),
    /// each folder's files by name before its subfolders. Unreadable subfolders, linked folders (which can
    /// loop) and whatever the skip filters name are passed over; a cancelled walk returns what it had.
    /// Null when <paramref name="folder"/> itself cannot be read.
    /// </summary>
    public static IReadOnlyList<string>? CollectMediaPaths(
        string folder,
        IReadOnlySet<string> exts,
        bool recurse,
        CancellationToken ct,
        Func<string, bool>? skipDir = null,
        Func<string, bool>? skipFile = null)
    {
        var found = new List<string>();
        var pending = new Stack<string>();
        pending.Push(folder);
        var top = true;
        while (pending.Count > 0 && !ct.IsCancellationRequested)
        {
            var dir = pending.Pop();
            string[] files, subdirs;
            try
            {
                files = Directory.GetFiles(dir);
                subdirs = recurse ? Directory.GetDirectories(dir) : [];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                if (top) return null;
                continue;
            }
            top = false;

            foreach (var file in files.Order(StringComparer.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                if (!exts.Contains(ext) || (skipFile?.Invoke(file) ?? false)) continue;
                if (ContentSniffedExtensions.Contains(ext) && !LooksLikeMpegTs(file)) continue;
                found.Add(file);
            }
            // Pushed in reverse so the walk visits subfolders in name order.
            foreach (var sub in subdirs.Order(StringComparer.OrdinalIgnoreCase).Reverse())
            {
                if (skipDir?.Invoke(sub) ?? false) continue;
                try { if (new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                pending.Push(sub);
            }
        }
        return found;
    }
}
