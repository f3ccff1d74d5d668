/*
 * Runs the app as a console command instead of a window. RunAsync first makes sure there is a
 * console to write to, then acts on the parsed LaunchCommand. Help prints the usage text. An
 * invalid command logs and prints its message. A headless command gathers ffmpeg paths, the
 * license check, the shared encoder probe, settings, logging and progress into HeadlessServices
 * and passes them to HeadlessConvert. Ctrl+C is turned into a cancellation token for the length of
 * that run. Exit code 0 means success and 2 means a usage error; any other code comes from the
 * conversion result.
 */
using System.IO;
using System.Runtime.InteropServices;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Integration;
using Galvilia.Core.Licensing;

namespace Galvilia.App.Services;

/// <summary>
/// 无界面转换模式的宿主：控制台输出办法、转换的装配、进度与退出码。
/// 用法解析（<see cref="LaunchCommand"/>）在 Core，只有 <see cref="LaunchCommand.Gui"/> 才进图形界面。
/// </summary>
public static class CliHost
{
    /// <summary>
    /// These are the Win32 standard-handle identifiers for GetStdHandle, and AttachParentProcess
    /// asks AttachConsole for the parent process's console.
    /// </summary>
    private const int StdOutput = -11;
    private const int StdError = -12;
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int handle);

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    public static async Task<int> RunAsync(LaunchCommand command)
    {
        // This must run before any Console write, so that the output of this window-subsystem
        // process reaches the terminal that launched it.
        EnsureConsole();
        switch (command)
        {
            case LaunchCommand.Help:
                Console.Out.WriteLine(LaunchCommand.HelpText);
                return 0;
            case LaunchCommand.Invalid invalid:
                // 错因要落进日志文件，只有退出码说不清「为什么」。
                AppLog.Write("cli", $"usage error: {invalid.Message}");
                Console.Error.WriteLine(invalid.Message);
                Console.Error.WriteLine(Core.Localization.Loc.L("运行 Galvilia.exe --help 查看用法。"));
                return 2;
            case LaunchCommand.Headless headless:
                return await RunHeadlessAsync(headless);
        }
        // Any command kind not matched above ends with the usage-error code.
        return 2;
    }

    private static async Task<int> RunHeadlessAsync(LaunchCommand.Headless cmd)
    {
        using var cts = new CancellationTokenSource();
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true; // 不让运行库直接结束进程，由取消令牌收尾
            Console.Error.WriteLine(Core.Localization.Loc.L("正在取消……"));
            cts.Cancel();
        };
        // The handler is removed in the finally block, so it cannot fire after this run or reach
        // the disposed token source.
        Console.CancelKeyPress += onCancel;
        using var license = LicenseService.Create();
        // The Encoders delegate below captures these paths, so the probe and the conversion use
        // the same ffmpeg.
        var paths = FfmpegPaths.Locate(AppContext.BaseDirectory);
        var settings = new ConvertSettingsStore(AppPaths.ConvertSettingsFile);
        try
        {
            // Progress arrives as a fraction. For example, 0.425 becomes 42.5 and is printed to
            // stderr as 43%, which keeps stdout for the output path alone.
            HeadlessResult result = await HeadlessConvert.RunAsync(cmd, new HeadlessServices
            {
                Paths = paths,
                LogDirectory = AppPaths.LogDir,
                HasProAccess = () => license.HasProAccess,
                // 和图形界面同一套编码器探测（同一个缓存文件）。
                Encoders = async ct =>
                {
                    // The cache key is built from the ffmpeg version and the GPU driver
                    // fingerprint, and forceRefresh is false, so a matching cached probe can be
                    // reused.
                    var environmentKey = EncoderProbe.BuildEnvironmentKey(
                        await EncoderProbe.FfmpegVersionAsync(paths, ct),
                        GpuDriverInfo.Fingerprint());
                    var (probe, fromCache) = await new EncoderProbeCache(AppPaths.EncoderCacheFile)
                        .GetOrProbeAsync(paths, environmentKey, forceRefresh: false, ct);
                    AppLog.Write("cli", $"encoders ready (fromCache={fromCache})");
                    return probe;
                },
                FastStart = settings.FastStart,
                Log = m => AppLog.Write("cli", m),
                Progress = f => Console.Error.WriteLine(Core.Localization.Loc.Lf("进度 {0:0}%", f * 100.0)),
            }, cts.Token);
            // 成功时输出路径落 stdout，失败时原因落 stderr。
            if (result.ExitCode == 0) Console.Out.WriteLine(result.OutputPath);
            else
            {
                Console.Error.WriteLine(result.Message);
                if (!string.IsNullOrWhiteSpace(result.Detail)) Console.Error.WriteLine(result.Detail);
            }
            // The conversion's own exit code is returned unchanged, so scripts see exactly what
            // HeadlessConvert decided.
            return result.ExitCode;
        }
        finally { Console.CancelKeyPress -= onCancel; }
    }

    /// <summary>
    /// WinExe 进程没有控制台：两根流都已接走就什么也不做，否则接上启动它的那个终端，并把缺的那根流补回来。
    /// </summary>
    private static void EnsureConsole()
    {
        // A handle of zero or -1 means the stream is not connected. The pattern variable keeps the
        // handle so that both checks can use it.
        var hasOut = GetStdHandle(StdOutput) is var outHandle && outHandle != IntPtr.Zero && outHandle != new IntPtr(-1);
        var hasErr = GetStdHandle(StdError) is var errHandle && errHandle != IntPtr.Zero && errHandle != new IntPtr(-1);
        if (hasOut && hasErr) return; // 输出被接走了（管道 / 重定向）：保持安静，什么也别弄
        // With no parent console, nothing is attached and later writes go nowhere visible.
        if (!AttachConsole(AttachParentProcess)) return;
        // Only the missing stream is replaced. AutoFlush makes each line appear in the attached
        // terminal at once.
        if (!hasOut) Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        if (!hasErr) Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        // 从 exe 再启动一份的 shell 不会替我们摆回提示符，手动补一行让它正常结束（不影响输出内容）。
        Console.Out.WriteLine();
    }
}
