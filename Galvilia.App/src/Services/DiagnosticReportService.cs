/*
 * Produces the text of the diagnostic export report. BuildAsync takes a snapshot of the main view
 * model's state on the calling thread, logs the request and flushes the log. It then hands
 * DiagnosticReport.Build, on a thread-pool thread, the environment lines, that snapshot, the
 * settings-file list, a note about the withheld key file, the log folder, system errors and
 * closing notes. SystemErrors is passed as a method group, so the wevtutil query runs only when
 * the report builder calls it, away from the caller's thread. Each app-state section catches its
 * own exceptions, so one unreadable part only marks that section as unavailable.
 */
using System.IO;
using System.Text;
using Galvilia.App.ViewModels;
using Galvilia.Core.Diagnostics;
using CoreLoc = Galvilia.Core.Localization.Loc;

namespace Galvilia.App.Services;

/// <summary>
/// 组装「导出诊断包」要写的那份报告：环境、应用状态与队列快照、设置文件清单、日志目录、本次运行的系统错误与说明。
/// 只读：读各处状态的快照进格式字符串，不碰正在运行的队列 / 转写 / 编码；查系统事件日志最多等 20 秒，拿不到就写明没拿到。
/// </summary>
public static class DiagnosticReportService
{
    /// <summary>先在当前线程取应用状态并刷出日志，再在后台线程生成报告。</summary>
    public static Task<string> BuildAsync(MainViewModel? main)
    {
        // AppState reads view-model objects, so it runs here on the caller's thread before
        // Task.Run. A null main gives a single placeholder line instead.
        var state = main is null ? CoreLoc.L("（主窗口还没就绪，拿不到状态）") : AppState(main);
        Diag.Info("diagnostics", "export report requested"); // 让这次导出至少自己进得了日志里
        // Flushing after the Info call puts this request into the log files on disk before the
        // report refers to the log folder.
        DiagnosticsService.Flush();
        return Task.Run(() => DiagnosticReport.Build(new DiagnosticReportInput
        {
            GeneratedAt = DateTime.Now,
            Environment = DiagnosticsService.EnvironmentLines(),
            AppState = state,
            SettingsFiles = SettingsFiles(),
            WithheldFiles = [(AppPaths.TranslationKeysFile, CoreLoc.L("翻译服务的 API Key（本机加密保存），不导出。"))],
            LogDirectory = AppPaths.LogDir,
            SystemErrors = SystemErrors,
            Notes = Notes(),
        }));
    }

    private static IReadOnlyList<string> SettingsFiles()
    {
        // A missing data folder gives an empty list instead of an exception from GetFiles.
        if (!Directory.Exists(AppPaths.DataDir)) return [];
        var files = new List<string>();
        // translation-keys.json 是加密的 Key，跳过；running.json 也不列。
        files.AddRange(Directory.GetFiles(AppPaths.DataDir, "*.json")
            .Where(f => !string.Equals(f, AppPaths.TranslationKeysFile, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.GetFileName(f), "running.json", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase));
        return files;
    }

    private static string AppState(MainViewModel main)
    {
        var sb = new StringBuilder();
        void Line(string s) => sb.AppendLine(s);
        // Section writes the bracketed title, runs the body, and always ends with a blank line,
        // even when the body throws after writing some lines.
        void Section(string title, Action body)
        {
            Line("[" + title + "]");
            try { body(); }
            // 导出路径上别让一个读不到的状态把整份报告炸掉。
            catch (Exception ex) { Line("  (unavailable: " + ex.Message + ")"); }
            Line("");
        }

        Section("window", () => Line($"  home={main.IsShowingHome} mode={main.Mode}"));

        Section("convert: imported files", () =>
        {
            var convert = main.Convert;
            // The search text is quoted, so an empty or whitespace-only search still shows up in
            // the report.
            Line($"  {convert.Items.Count} files, selected={convert.SelectedItems.Count}, scanning={convert.IsScanning}, encodersReady={convert.EncodersReady}, search='{convert.SearchText}'");
            foreach (var item in convert.Items)
            {
                var info = item.Info;
                // Each file gets probed metadata, its probe error, or a still-probing marker when
                // neither is set. For a stream with Width 1920 and Height 1080 the entry ends in
                // 1920x1080. Streams with Width 0, such as audio, leave the size out.
                var meta = info is not null
                    ? $"{info.FormatName} {info.DurationSeconds:0.###}s {info.FileSize} B · " + string.Join(" + ", info.Streams.Select(s => s.CodecType + ":" + s.CodecName + (s.Width > 0 ? $" {s.Width}x{s.Height}" : "")))
                    : item.ProbeError is not null ? "probe failed: " + item.ProbeError : "probing…";
                // A leading asterisk marks the items that are currently selected.
                Line($"  {(convert.SelectedItems.Contains(item) ? "*" : " ")} {item.Path} — {meta}");
            }
        });

        Section("convert queue", () =>
        {
            var queue = main.Convert.Queue;
            Line($"  {queue.Jobs.Count} jobs, unfinished={queue.UnfinishedCount}");
            // Progress uses the P0 format, so 0.5 prints as a whole 50 percent. The arrow shows
            // the outcome's output path, or the requested output directory when there is no
            // outcome yet.
            foreach (var job in queue.Jobs)
                Line($"  {job.State} {job.Progress:P0} retry={job.RetryCount} '{job.Request.Source.Path}' [{job.OperationText}] -> {job.Outcome?.OutputPath ?? job.Request.OutputDirectory}" +
                     ((job.FailureMessage is { Length: > 0 } f) ? " — failed: " + f : ""));
        });

        Section("batch subtitles", () =>
        {
            var manager = main.Batch.Manager;
            Line($"  folder={manager.Folder ?? "-"} output={manager.OutputFolder ?? "-"} running={manager.IsRunning} items={manager.Items.Count}");
            foreach (var item in manager.Items)
                Line($"  {item.Stage} '{item.Key}'" + (item.FailureMessage is { } m ? $" — {m}" : ""));
        });

        Section("subtitle page", () => Line($"  video={main.Subtitles.VideoPath ?? "-"} hasCues={main.Subtitles.HasCues}"));

        Section("automation (watch folder)", () =>
        {
            Line("  status: " + main.Watch.StatusText);
            Line("  config: " + System.Text.Json.JsonSerializer.Serialize(main.Watch.Manager.Config, DiagnosticReport.Readable));
        });

        Section("license", () =>
        {
            var license = main.License.Manager;
            Line($"  activated={license.IsActivated} trialActive={license.IsTrialActive} proAccess={license.HasProAccess} pill='{main.License.PillLabel}'");
        });

        Section("update", () => Line($"  feed={UpdateService.FeedUrl} hasUpdate={main.Update.HasUpdate}"));

        return sb.ToString();
    }

    /// <summary>系统错误日志里带我们名字的 .NET Runtime / Application Error / WER 条目。20 秒内拿不到就写明「没拿到」。</summary>
    private static string SystemErrors()
    {
        // 只捞本次运行之后发生的（往前留 1 分钟的钝边，时钟对系统日志有偏）：报告是「这次启动经历了什么」，不是错误史。
        var since = DiagnosticsService.ProcessStartedAt.ToUniversalTime().AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The XPath filters only by provider and time; the Galvilia name is matched later in the
        // text output.
        var query = "*[System[(Provider[@Name='.NET Runtime'] or Provider[@Name='Application Error'] or Provider[@Name='Windows Error Reporting']) and TimeCreated[@SystemTime>='" + since + "']]]";
        // wevtutil 是 Windows 自带的只读命令行；参数走 ArgumentList，逐个传递，不经 cmd.exe。
        var psi = new System.Diagnostics.ProcessStartInfo("wevtutil.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // The arguments query the Application log with the XPath filter in text format, newest
        // first, capped at 50 events. The name filter is applied later, so fewer than 50 may
        // remain.
        foreach (var arg in new[] { "qe", "Application", "/q:" + query, "/f:text", "/rd:true", "/c:50" })
            psi.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(psi)!;
        // Both streams are read asynchronously before the wait, so a full stdout or stderr pipe
        // cannot stall wevtutil while WaitForExit blocks.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The wait blocks this thread-pool thread for at most 20,000 ms, and on timeout the
        // process is killed before the message is returned.
        if (!process.WaitForExit(20_000))
        {
            try { process.Kill(); } catch (Exception) { }
            return CoreLoc.L("查询系统事件日志超时（20 秒），没拿到。");
        }
        // error.Result is read only after the process has exited, and its text is trimmed into the
        // failure message.
        if (process.ExitCode != 0) return CoreLoc.Lf("查询系统事件日志失败（wevtutil 退出码 {0}）：{1}", process.ExitCode, error.Result.Trim());

        // wevtutil /f:text 输出若干 "Event[N]\n  Log Name: … ..." 块，按块切出带 Galvilia 字样的。
        var blocks = output.Result.Split("Event[", StringSplitOptions.RemoveEmptyEntries)
            .Where(e => e.Contains("Galvilia", StringComparison.OrdinalIgnoreCase))
            .Select(e => "Event[" + e.TrimEnd())
            .ToList();
        // Splitting on "Event[" removes the marker, so it is added back to each kept block. The
        // count in the header is the number of blocks that mention Galvilia, and it may be zero,
        // in which case only the header is returned.
        var header = CoreLoc.Lf("本次运行（{0} 起）系统「应用程序」日志里跟 Galvilia 有关的错误：{1} 条。",
            DiagnosticsService.ProcessStartedAt.ToString("yyyy-MM-dd HH:mm:ss"), blocks.Count);
        return blocks.Count == 0 ? header : header + "\n\n" + string.Join("\n\n", blocks);
    }

    /// <summary>
    /// These notes state log retention and field redaction as facts, so changing either behavior
    /// means changing these lines too.
    /// </summary>
    private static string Notes() => string.Join("\n", [
        CoreLoc.L("· 日志位置：") + AppPaths.LogDir + CoreLoc.L("（每天一个 Galvilia-日期.log，保留 14 天）。"),
        CoreLoc.L("· Galvilia 崩溃时，Windows 的记录在：事件查看器 ▸ Windows 日志 ▸ 应用程序（来源「.NET Runtime」「Application Error」）。"),
        CoreLoc.L("· Windows 错误报告的存档：%LOCALAPPDATA%\\Microsoft\\Windows\\WER\\ReportArchive 和 ReportQueue；开启了本地转储时，崩溃转储在 %LOCALAPPDATA%\\CrashDumps。"),
        CoreLoc.L("· 这份报告里设置项的敏感字段（键名含 key / token / secret / password / credential / auth / code）只给长度；翻译 API Key 文件整份不导出。"),
    ]);
}
