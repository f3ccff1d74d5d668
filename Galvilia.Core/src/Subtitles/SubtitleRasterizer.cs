namespace Galvilia.Core.Subtitles;

/// <summary>Where libass gets its scripts: the temp folder for sidecars and pass logs, and the
/// ffmpeg <c>subtitles</c> filter that draws one script onto the frames.</summary>
public static class SubtitleRasterizer
{
    /// <summary><c>%TEMP%\Galvilia\subtitles</c>, created on demand.</summary>
    public static string TempDir()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Galvilia", "subtitles")).FullName;

    /// <summary>
    /// The filter for one filter chain (<c>-vf</c> or <c>-filter_complex</c>). <paramref name="alpha"/> is
    /// ffmpeg's option of the same name: the subtitle is drawn into a frame's alpha plane too (a no-op on
    /// frames without one); the still previews leave the plane alone.
    /// </summary>
    public static string Filter(string assPath, string? fontsDir, bool alpha = true)
    {
        var filter = "subtitles=filename=" + Quote(assPath);
        if (!string.IsNullOrEmpty(fontsDir)) filter += ":fontsdir=" + Quote(fontsDir);
        return alpha ? filter + ":alpha=1" : filter;
    }

    // Two levels of escaping: the option value (\ ' :), then the filter graph, where a single-quoted
    // run is literal and a quote inside it is closed, escaped and reopened. Forward slashes are fine
    // in Windows paths and spare the backslashes.
    private static string Quote(string path)
    {
        var value = path.Replace('\\', '/').Replace("'", @"\'").Replace(":", @"\:");
        return "'" + value.Replace("'", @"'\''") + "'";
    }
}
