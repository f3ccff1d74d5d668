using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Subtitles;

/// <summary>What an external ffmpeg offers: libx264 and a filter that burns in subtitles.</summary>
public sealed record ExternalFfmpegInfo(string Path, bool HasX264, bool HasSubtitles, string? Version)
{
    /// <summary>Both the encoder and the subtitle filter are there.</summary>
    public bool Usable => HasX264 && HasSubtitles;
}

/// <summary>Finds and vets an ffmpeg the user could run in place of the bundled one.</summary>
public static class ExternalFfmpeg
{
    /// <summary>The candidates on PATH, in PATH order, dropping where the bundled build already is.</summary>
    public static IReadOnlyList<string> PathCandidates(string? bundledExe, string? pathVariable = null)
    {
        var found = new List<string>();
        // Entries are split on the platform separator with blanks dropped and each one trimmed; an
        // unset PATH yields no candidates.
        var entries = (pathVariable ?? Environment.GetEnvironmentVariable("PATH") ?? "").Split(
            System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var dir in entries)
        {
            string full;
            // Quotes around an entry are stripped. Any entry that GetFullPath rejects is skipped
            // rather than ending the scan.
            try { full = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir.Trim('"'), "ffmpeg.exe")); }
            catch (Exception) { continue; }
            if (!File.Exists(full)) continue;
            // Both sides are full paths compared without case, so the bundled copy is never
            // offered as an alternative even when its folder is on PATH.
            if (bundledExe is not null && string.Equals(full, System.IO.Path.GetFullPath(bundledExe), StringComparison.OrdinalIgnoreCase)) continue;
            // A folder listed twice yields one candidate, and it stays at its first PATH position.
            if (!found.Contains(full, StringComparer.OrdinalIgnoreCase)) found.Add(full);
        }
        return found;
    }

    /// <summary>
    /// Reads `-encoders` and `-filters` output for libx264 and a subtitles or ass filter.
    /// </summary>
    public static (bool HasX264, bool HasSubtitles) ParseCapabilities(string encoders, string filters)
    {
        // A listing line counts only when its second whitespace token equals the name exactly, so
        // a longer name that starts with "libx264" does not match, and header lines rarely
        // qualify.
        bool HasName(string listing, string name) => listing.Split('\n')
            .Any(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, var n, ..] && n == name);
        return (HasName(encoders, "libx264"), HasName(filters, "subtitles") || HasName(filters, "ass"));
    }

    /// <summary>Runs `-hide_banner -encoders`, `-filters` and `-version`. Null when the file is missing or can't be run.</summary>
    public static async Task<ExternalFfmpegInfo?> ProbeAsync(string exe, CancellationToken ct = default)
    {
        if (!File.Exists(exe)) return null;
        try
        {
            var encoders = await ProcessRunner.RunAsync(exe, new[] { "-hide_banner", "-encoders" }, null, ct, TimeSpan.FromSeconds(10));
            var filters = await ProcessRunner.RunAsync(exe, new[] { "-hide_banner", "-filters" }, null, ct, TimeSpan.FromSeconds(10));
            var version = await ProcessRunner.RunAsync(exe, new[] { "-hide_banner", "-version" }, null, ct, TimeSpan.FromSeconds(10));
            // A build that runs but fails these listings is still reported, with both flags false,
            // instead of null. The -version exit code is not checked.
            if (encoders.ExitCode != 0 || filters.ExitCode != 0)
                return new ExternalFfmpegInfo(exe, false, false, null);

            var (hasX264, hasSubs) = ParseCapabilities(encoders.StdOut, filters.StdOut);
            // The banner is the first line of the -version output; empty output gives an empty
            // string.
            var banner = version.StdOut.Split('\n').FirstOrDefault()?.Trim();
            return new ExternalFfmpegInfo(exe, hasX264, hasSubs, banner);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }

    /// <summary>Probes the user's own setting first, then whatever ffmpeg is on PATH.</summary>
    public static async Task<ExternalFfmpegInfo?> FindAsync(string? userPath, string? bundledExe, CancellationToken ct = default)
    {
        var candidates = new List<string>();
        // The user's setting goes first so that it wins over anything on PATH.
        if (!string.IsNullOrWhiteSpace(userPath)) candidates.Add(userPath);
        candidates.AddRange(PathCandidates(bundledExe));

        ExternalFfmpegInfo? last = null;
        // Distinct keeps the first occurrence, so a user path that is also on PATH is probed only
        // once, in the user's slot.
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var info = await ProbeAsync(path, ct);
            if (info is null) continue;
            // The first usable build wins. Otherwise the last one that ran is returned so its
            // missing flags can be shown; null only when none ran at all.
            if (info.Usable) return info;
            last = info;
        }
        return last;
    }
}
