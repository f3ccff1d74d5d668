using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Galvilia.Core.Diagnostics;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Microsoft.Win32;

using Registry = Microsoft.Win32.Registry;

namespace Galvilia.App.Services;

/// <summary>
/// Wires the structured diagnostics log into the WPF app: unhandled exceptions on both the background and the UI thread, the UI hang watchdog,
/// suspend/resume tracking, and the snapshots that make a bug report reproducible.
/// </summary>
public static class DiagnosticsService
{
    /// <summary>
    /// Captured when the static class is first touched, which Start in Main does early, so uptime
    /// and the session marker measure from launch rather than from first use.
    /// </summary>
    public static readonly DateTime ProcessStartedAt = DateTime.Now;

    static DiagnosticLog? log;

    static UiWatchdog? watchdog;
    static bool sessionStarted;

    /// <summary>First thing Main does: make sure a crash or a swallowed exception anywhere below can be explained afterwards.</summary>
    public static void Start(string[] args)
    {
        try
        {
            // The constructor can throw on an unwritable log directory; Diag.Log stays unset then,
            // and every later Diag call has to cope with that.
            log = new DiagnosticLog(AppPaths.LogDir);
            Diag.Log = log;
        }
        catch (Exception)
        {
            // Returning here also skips the crash hooks, so a run without a log records nothing at
            // all.
            return; // no log is better than no app.
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The handler may run on a terminating thread, so the log is flushed right away
            // instead of relying on a normal exit.
            Diag.Error("crash", $"unhandled exception (terminating={e.IsTerminating}): {Describe(e.ExceptionObject as Exception)}");
            Flush();
        };
        // A faulted task nobody awaits only surfaces when it is finalised, which for fire-and-forget work in a desktop app can be "eventually".
        TaskScheduler.UnobservedTaskException += (_, e) => Diag.Error("crash", "unobserved task exception: " + Describe(e.Exception));

        Diag.Info("app", $"launch args={args.Length}: " + string.Join(" | ", EnvironmentLines()));
    }

    /// <summary>
    /// Detects an unclean previous shutdown and opens this run's marker. Split out because the marker is only meaningful once the window is up, and writing
    /// it any earlier would make every launch look abandoned.
    /// </summary>
    public static void BeginSession()
    {
        // Returns the leftover marker of a run that never called End, or null after a clean exit.
        var unclean = SessionMarker.Begin(AppPaths.LogDir, Environment.ProcessId, Version, ProcessStartedAt);
        // Exit only closes a marker that was actually opened, so a crash before the window came up
        // leaves no false clean exit.
        sessionStarted = true;
        if (unclean is not null)
        {
            Diag.Warn("app", $"the previous run did not exit normally: pid={unclean.Pid} version={unclean.Version} started={unclean.StartedAt:yyyy-MM-dd HH:mm:ss}");
        }
    }

    /// <summary>Records exceptions that reach the UI thread's dispatcher unhandled.</summary>
    public static void AttachDispatcher(System.Windows.Application app)
    {
        app.DispatcherUnhandledException += (_, e) =>
        {
            Diag.Error("crash", "UI thread unhandled exception: " + Describe(e.Exception));
            Flush();
        };
    }

    /// <summary>Runs after the window exists and measures whether the UI thread can still be reached.</summary>
    public static void StartWatchdog(Dispatcher dispatcher)
    {
        // A second call would create a second watchdog and a second power-event subscription.
        if (watchdog is not null)
        {
            return;
        }
        watchdog = new UiWatchdog(
            action =>
            {
                // Send is the highest dispatcher priority, so the probe measures a blocked UI
                // thread rather than queued work; false tells the watchdog the dispatcher is gone,
                // for example during shutdown.
                try { dispatcher.BeginInvoke(DispatcherPriority.Send, action); return true; }
                catch (Exception) { return false; }
            },
            (level, message) => Diag.Write(level, "watchdog", message));

        // A suspended machine does not run the UI thread, so measuring the gap across it would report one enormous freeze.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) { watchdog.Suspend(); Diag.Info("app", "system suspending"); }
            else if (e.Mode == PowerModes.Resume) { watchdog.Resume(); Diag.Info("app", "system resumed"); }
        };

        watchdog.Start();
    }

    /// <summary>Records a normal exit, closes this run's marker and flushes the log.</summary>
    public static void Exit(int exitCode)
    {
        // Uptime example: 90 seconds since ProcessStartedAt prints "1.5 min".
        Diag.Info("app", $"exit code={exitCode} uptime={(DateTime.Now - ProcessStartedAt).TotalMinutes:0.0} min");
        // Stopped before the marker is closed, so a hang during shutdown cannot be reported after
        // the run has already been marked clean.
        watchdog?.Dispose();
        if (sessionStarted)
        {
            SessionMarker.End(AppPaths.LogDir);
        }
        Flush();
    }

    /// <summary>
    /// Bounded at 3 seconds so a stuck disk cannot hold up exit or a crash handler indefinitely.
    /// </summary>
    public static void Flush() => log?.Flush(TimeSpan.FromSeconds(3));

    /// <summary>
    /// Message first, then the full ToString with inner exceptions and stack.
    /// </summary>
    static string Describe(Exception? ex) => ex is null ? "(no exception object)" : $"{ex.GetType().FullName}: {ex.Message}\n{ex}";

    /// <summary>
    /// Falls back to the assembly version, then "?", so the version can never be null in a log
    /// line.
    /// </summary>
    public static string Version => Galvilia.Core.About.AppVersionText.FromInformational(System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion)
                                    ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";

    /// <summary>
    /// Everything a bug report needs to be reproducible: what app this is, on what machine, which runtime path it took and which renderer was alive at the time.
    /// Each line is isolated, because one unreadable value would otherwise cost the whole dump.
    /// </summary>
    public static IReadOnlyList<string> EnvironmentLines()
    {
        var lines = new List<string>();
        // ProcessPath can be null, so the exe path is assumed next to the app base directory.
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Galvilia.exe");
        void Add(string name, Func<string?> value)
        {
            string text;
            try { text = value() ?? "-"; }
            catch (Exception ex) { text = "unavailable: " + ex.Message; }
            lines.Add(name + ": " + text);
        }

        Add("version", () => Version);
        Add("build", () => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                           + $" (exe built {File.GetLastWriteTime(exe):yyyy-MM-dd HH:mm:ss})");
        // ProductName stopped being truthful somewhere around build 22000, so the display version and build number are what actually identify the OS.
        Add("os", () => $"{RuntimeInformation.OSDescription} {Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")} build {Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild")}.{Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR")}");
        Add("machine", () => Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer") + " " + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
        Add("cpu", () => $"{Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim()} · {RuntimeInformation.OSArchitecture} os / {RuntimeInformation.ProcessArchitecture} process · {Environment.ProcessorCount} logical");
        // 1048576 bytes is one MiB, so 8589934592 available bytes prints "8192 MB".
        Add("memory", () => $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576} MB available to the process");
        Add("runtime", () => RuntimeInformation.FrameworkDescription);
        Add("language", () => "ui=" + Loc.Code + " culture=" + CultureInfo.CurrentCulture.Name);
        Add("gpu", GpuDriverInfo.Fingerprint);
        // Each path is reduced to its drive root and duplicates are dropped, so data, temp and app
        // on C: give a single entry.
        Add("disk free", () => string.Join("; ", new[] { AppPaths.DataDir, Path.GetTempPath(), AppContext.BaseDirectory }.Select(p => Path.GetPathRoot(Path.GetFullPath(p))).Distinct(StringComparer.OrdinalIgnoreCase).Select(root =>
        {
            var drive = new DriveInfo(root!);
            // Divides by 2^30 bytes per GB, so 536870912000 free bytes prints "500.0 GB".
            return $"{root} {drive.AvailableFreeSpace / 1.073741824e9:0.0} GB free of {drive.TotalSize / 1.073741824e9:0.0} GB ({drive.DriveFormat})";
        })));
        Add("exe", () => exe);
        Add("data dir", () => AppPaths.DataDir);
        Add("log dir", () => AppPaths.LogDir);
        Add("ffmpeg", () => FfmpegPaths.Locate(AppContext.BaseDirectory)?.Directory ?? "NOT FOUND");
        Add("temp", Path.GetTempPath);
        Add("pid", () => Environment.ProcessId.ToString());
        return lines;

        // A missing key or value yields null, which Add prints as "-".
        static string? Reg(string key, string name)
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(name)?.ToString();
        }
    }
}
