/*
 * Checks the diagnostics pieces: the static Diag front end writing through a DiagnosticLog into
 * per-day files, SessionMarker's detection of a run that never ended, DiagnosticReport's
 * withholding of secret values, CommandLineText's quoting, and UiWatchdog's behaviour at shutdown.
 * Diag.Log is process-wide state, so these tests join a collection that runs one test at a time,
 * and Dispose resets it to null before deleting the temporary folder.
 */
using Galvilia.Core.Diagnostics;

namespace Galvilia.Core.Tests.Diagnostics;

/// <summary>Tests that set the process-wide <see cref="Diag.Log"/> run one at a time.</summary>
[CollectionDefinition("Diag log", DisableParallelization = true)]
public sealed class DiagLogCollection;

[Collection("Diag log")]
public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder for each test instance, so day logs and markers from one test never
    /// mix with another's.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("galvilia-diag-").FullName;

    public void Dispose()
    {
        Diag.Log = null;
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// The file name is built from today's local date, matching the day file DiagnosticLog writes.
    /// </summary>
    private string LogText() => File.ReadAllText(Path.Combine(dir, $"Galvilia-{DateTime.Now:yyyy-MM-dd}.log"));

    [Fact]
    public void Diag_writes_through_the_day_log_once_set_and_old_day_files_go()
    {
        Diag.Log = null;
        Diag.Error("app", "nobody listens"); // the App's state before DiagnosticsService.Start, or when the log failed to open

        var old = Path.Combine(dir, "Galvilia-2000-01-01.log");
        var other = Path.Combine(dir, "notes.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(other, "kept");
        // Both files are older than KeepDays, but only the one named like a day log is removed
        // when the log opens.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-DiagnosticLog.KeepDays - 1));
        File.SetLastWriteTime(other, DateTime.Now.AddDays(-DiagnosticLog.KeepDays - 1));
        var log = new DiagnosticLog(dir);
        Diag.Log = log;
        Diag.Info("app", "launch");
        Diag.Warn("watchdog", "UI thread has not responded");
        // Flush waits up to 3 seconds for pending lines to reach the file and reports whether it
        // finished in time.
        Assert.True(log.Flush(TimeSpan.FromSeconds(3)));

        var lines = LogText().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        // Level names are padded to five characters, which is why INFO and WARN are followed by
        // two spaces.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO  \[app\] launch\r?$", lines[0]);
        Assert.EndsWith("WARN  [watchdog] UI thread has not responded", lines[1].TrimEnd('\r'));
        Assert.DoesNotContain("nobody listens", LogText());
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void Session_marker_left_by_a_run_is_reported_at_the_next_begin_and_end_clears_it()
    {
        var markerDir = Path.Combine(dir, "logs"); // not there yet on a first launch
        var started = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Local);
        // No marker exists before the first Begin, so it returns null and records 11, version 1.0
        // and the start time.
        Assert.Null(SessionMarker.Begin(markerDir, 11, "1.0", started));

        // That run crashed: the next one learns who it was.
        Assert.Equal(new SessionMarker(11, "1.0", started), SessionMarker.Begin(markerDir, 22, "1.1", started.AddHours(1)));

        SessionMarker.End(markerDir);
        // End removed the marker, so the next Begin finds nothing.
        Assert.Null(SessionMarker.Begin(markerDir, 33, "1.1", started));

        // An unreadable leftover counts as none and says so in the log.
        Diag.Log = new DiagnosticLog(dir);
        // Writes invalid JSON into the marker file.
        File.WriteAllText(Path.Combine(markerDir, SessionMarker.FileName), "{ torn");
        Assert.Null(SessionMarker.Begin(markerDir, 44, "1.1", started));
        Assert.Contains("WARN  [app] session marker unreadable", LogText());
    }

    [Fact]
    public void Report_shows_settings_with_secret_values_only_as_their_length()
    {
        var settings = Path.Combine(dir, "settings.json");
        // Values under secret-looking names (apiKey, the whole Auth object, licenseCode) must show
        // only a length or a withheld note, while ordinary values such as theme stay readable.
        File.WriteAllText(settings, """
            {"theme":"暗色","providers":[{"name":"DeepL","apiKey":"abcdef"}],"Auth":{"user":"me@x","pass":"hunter2"},"licenseCode":1234}
            """);
        var broken = Path.Combine(dir, "broken.json");
        File.WriteAllText(broken, """{"token":"s3cr3t-token","token":"again"}"""); // a repeated name, as a hand edit leaves it

        var report = DiagnosticReport.Build(new DiagnosticReportInput
        {
            GeneratedAt = new DateTime(2025, 1, 2, 3, 4, 5),
            SettingsFiles = [settings, broken, Path.Combine(dir, "missing.json")],
            WithheldFiles = [("translation-keys.json", "encrypted keys")],
            LogDirectory = dir,
            SystemErrors = () => throw new InvalidOperationException("wevtutil missing"),
        });

        Assert.Contains("\"theme\": \"暗色\"", report);
        Assert.Contains("\"name\": \"DeepL\"", report);
        // abcdef has six characters; a number is counted as text too, so 1234 gives four.
        Assert.Contains("\"apiKey\": \"(6 characters, withheld)\"", report);
        Assert.Contains("\"Auth\": \"(", report); // a whole object under a secret name goes
        Assert.Contains("\"licenseCode\": \"(4 characters, withheld)\"", report);
        foreach (var secret in new[] { "abcdef", "me@x", "hunter2", "1234", "s3cr3t" }) Assert.DoesNotContain(secret, report);
        Assert.Contains("(not valid JSON, ", report);
        // A missing file still gets its own section, with the read error in place of its contents.
        Assert.Contains("missing.json\n(unreadable: ", report);
        Assert.Contains("translation-keys.json: encrypted keys", report);
        Assert.Contains("  settings.json  ", report);
        Assert.Contains("(unavailable: wevtutil missing)", report);
    }

    [Fact]
    public void Command_line_quotes_each_argument_the_way_windows_reads_it_back()
    {
        var line = CommandLineText.Format(@"C:\Program Files\Galvilia\ffmpeg.exe",
            ["-i", @"D:\in\clip.mp4", "", @"D:\my out\", "a \"b\"", @"x\""y", "tab\there", @"C:\a\\b"]);
        // Following the Windows argument rules: plain arguments go bare, an empty one becomes a
        // pair of quotes, a tab or space forces quoting, and backslashes are doubled only before a
        // quote or the closing quote, as in D:\my out\ and x\"y, while C:\a\\b is left untouched.
        Assert.Equal(@"""C:\Program Files\Galvilia\ffmpeg.exe"" -i D:\in\clip.mp4 """" ""D:\my out\\"" ""a \""b\"""" ""x\\\""y"" ""tab" + "\t" + @"here"" C:\a\\b", line);
    }

    [Fact]
    public void Watchdog_stops_probing_once_the_dispatcher_is_gone()
    {
        var posts = 0;
        var logged = new List<string>();
        // The callback plays the dispatcher's part: true means the probe was posted, false means
        // the dispatcher can no longer take work.
        using var watchdog = new UiWatchdog(probe =>
        {
            if (Interlocked.Increment(ref posts) > 1) return false; // shutting down
            probe(); // a responsive UI thread answers at once
            return true;
        }, (_, message) => { lock (logged) logged.Add(message); });
        watchdog.Start();
        // Sleeps for about three intervals; once the second post returns false no more posts
        // follow, so the count stays at 2 instead of growing with time.
        Thread.Sleep(UiWatchdog.Interval * 3.3);
        Assert.Equal(2, posts);
        // The first probe was answered at once, so nothing is logged as unresponsive.
        Assert.Empty(logged);
    }
}
