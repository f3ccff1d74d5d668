namespace Galvilia.Core.Ffmpeg;

/// <summary>Locations of the ffmpeg and ffprobe executables.</summary>
public sealed record FfmpegPaths(string FfmpegExe, string FfprobeExe)
{
    /// <summary>The folder holding ffmpeg.</summary>
    public string Directory => Path.GetDirectoryName(FfmpegExe)!;

    /// <summary>
    /// Only the Windows executable names are built here; nothing checks that either file exists.
    /// </summary>
    public static FfmpegPaths FromDirectory(string dir) =>
        new(Path.Combine(dir, "ffmpeg.exe"), Path.Combine(dir, "ffprobe.exe"));

    /// <summary>
    /// Looks for an <c>ffmpeg</c> folder under <paramref name="baseDirectory"/>, then for a
    /// <c>third_party/ffmpeg-*/bin</c> folder in it or any of its parents; null when none holds ffmpeg.exe.
    /// </summary>
    public static FfmpegPaths? Locate(string baseDirectory)
    {
        string bundled = Path.Combine(baseDirectory, "ffmpeg");
        if (File.Exists(Path.Combine(bundled, "ffmpeg.exe")))
            return FromDirectory(bundled);

        // The walk goes up to the filesystem root, so a third_party folder in any ancestor counts,
        // and the nearest one that holds ffmpeg.exe wins.
        for (DirectoryInfo? dir = new(baseDirectory); dir != null; dir = dir.Parent)
        {
            string thirdParty = Path.Combine(dir.FullName, "third_party");
            if (!System.IO.Directory.Exists(thirdParty)) continue;
            // Several ffmpeg-* folders are tried in the order the file system returns them; the
            // first whose bin holds ffmpeg.exe is used.
            string? bin = System.IO.Directory.GetDirectories(thirdParty, "ffmpeg-*")
                .Select(d => Path.Combine(d, "bin"))
                .FirstOrDefault(b => File.Exists(Path.Combine(b, "ffmpeg.exe")));
            if (bin != null) return FromDirectory(bin);
        }
        return null;
    }
}
