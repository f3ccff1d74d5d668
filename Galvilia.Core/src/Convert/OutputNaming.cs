namespace Galvilia.Core.Convert;

/// <summary>
/// Output naming and path safety for the file engine, shared by the convert, trim, and
/// merge flows so every tool names its results the same way.
/// </summary>
public static class OutputNaming
{
    /// <summary>
    /// Suffix for an in-flight output. ffmpeg is still writing it until the process
    /// exits, so anything that reads the target directory first has to tell "done" from "being
    /// written". The suffix deliberately changes the extension: a player, a file picker, or a
    /// OneDrive sync client that grabs a half-written file by its real name ends up with
    /// truncated media, and nothing about the name would tell them it's still being written.
    /// </summary>
    public const string PartialSuffix = ".galvilia-partial";

    /// <summary>
    /// <c>baseName.extension</c>, or <c>baseName-2.extension</c>, <c>-3</c>, … when taken.
    /// The existence probe counts an in-flight partial as taken, so a second writer picks a
    /// distinct name instead of sharing the partial and publishing two different files on
    /// top of each other.
    /// </summary>
    public static string UniquePath(
        string directory,
        string baseName,
        string extension,
        Func<string, bool>? exists = null)
    {
        // The default probe also treats a name as taken when its partial exists.
        exists ??= p => File.Exists(p) || File.Exists(p + PartialSuffix);
        var path = Path.Combine(directory, $"{baseName}.{extension}");
        var index = 2;
        while (exists(path))
        {
            // Numbering starts at 2 so the first duplicate reads as a second copy; there is no
            // upper bound on the index.
            path = Path.Combine(directory, $"{baseName}-{index++}.{extension}");
        }

        return path;
    }

    /// <summary>The in-flight sibling of a final output path.</summary>
    public static string PartialPathFor(string finalPath) =>
        finalPath + PartialSuffix;
}
