using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Galvilia.App.Services;

/// <summary>
/// Asks the update feed for a newer release, downloads its installer and starts it once the program
/// exits. The feed is a JSON object <c>{"version":"1.4.0","installer":"&lt;absolute URL&gt;","notes":"…"}</c>
/// at <see cref="FeedUrl"/>.
/// </summary>
public static class UpdateService
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static string? pendingInstaller;

    /// <summary>A release the feed offers.</summary>
    public sealed record Release(Version Version, Uri Installer, string? Notes);

    /// <summary>The running build's version; null when the entry assembly carries none.</summary>
    public static Version? CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version;

    /// <summary>
    /// Where the feed is read from. The product's address is not in this source tree, so it is empty
    /// until the host sets it; empty means there is no feed to ask, and no check runs.
    /// </summary>
    public static string FeedUrl { get; set; } = "";

    /// <summary>The feed's release when it is newer than <see cref="CurrentVersion"/>, else null.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken ct = default)
    {
        if (FeedUrl.Length == 0) return null;
        using var doc = JsonDocument.Parse(await http.GetStringAsync(FeedUrl, ct));
        var root = doc.RootElement;
        var version = Version.Parse(root.GetProperty("version").GetString() ?? "");
        var installer = new Uri(root.GetProperty("installer").GetString() ?? "", UriKind.Absolute);
        var notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;
        return CurrentVersion is { } current && version <= current ? null : new Release(version, installer, notes);
    }

    /// <summary>Downloads the release's installer into the data folder and marks it to run at exit.</summary>
    public static async Task DownloadForExitAsync(Release release, CancellationToken ct = default)
    {
        var dir = Path.Combine(AppPaths.DataDir, "updates");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, Path.GetFileName(release.Installer.LocalPath) is { Length: > 0 } name
            ? name : $"Galvilia-{release.Version}-setup.exe");
        var partial = file + ".part";
        using (var response = await http.GetAsync(release.Installer, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var output = File.Create(partial);
            await response.Content.CopyToAsync(output, ct);
        }
        File.Move(partial, file, overwrite: true);
        pendingInstaller = file;
        AppLog.Write("update", $"installer for {release.Version} ready: {file}");
    }

    /// <summary>Starts the installer marked by <see cref="DownloadForExitAsync"/>, if any; called as the program exits.</summary>
    public static void LaunchPendingInstaller()
    {
        if (pendingInstaller is not { } file || !File.Exists(file)) return;
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("update", "installer did not start: " + ex.Message); }
    }
}
