/*
 * WPF application entry point whose OnStartup picks one of three launch modes: a headless local-AI
 * worker started with a flag, a command-line run through CliHost, or the GUI. In GUI mode the
 * process tries to become the primary instance over a single-instance channel. A secondary
 * instance serializes its launch request, forwards it to the primary and exits. The primary starts
 * its services, delivers its own request and shows MainWindow, and OnExit tears those services
 * down. The converters below map bools, strings, counts and state enums to visibility, text or
 * theme brushes for XAML bindings.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Integration;
using Galvilia.Core.Localization;
using Galvilia.Core.Queue;
using Galvilia.Core.Watch;

namespace Galvilia.App;

public partial class App : Application
{
    /// <summary>
    /// Name of the system-wide mutex created in OnStartup. It is created unowned and never waited
    /// on, so only the named object's existence matters.
    /// </summary>
    public const string RunningMutexName = @"Galvilia.Desktop.Running";

    /// <summary>
    /// Static, so the handle stays referenced for the whole process. If creation fails, the failure
    /// is only logged and startup goes on.
    /// </summary>
    private static Mutex? runningMutex;
    /// <summary>
    /// Set only when this process becomes the primary instance, and disposed in OnExit.
    /// </summary>
    private SingleInstanceChannel? singleInstance;

    /// <summary>
    /// Lets a secondary instance allow the primary's process to take foreground focus once it has
    /// handed its request over.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Worker mode needs exactly two arguments, for example "--localai-worker job.json". It is
        // checked before diagnostics, the mutex and language setup, so the worker runs without any
        // of them.
        if (e.Args.Length == 2 && e.Args[0] == "--localai-worker")
        {
            RunLocalAIWorker(e.Args[1]);
            return;
        }

        DiagnosticsService.Start(e.Args);
        DiagnosticsService.AttachDispatcher(this);

        try { runningMutex = new Mutex(false, RunningMutexName); }
        catch (Exception ex) { AppLog.Write("app", "running mutex unavailable: " + ex.Message); }

        LanguageService.Initialize();
        // Any parsed command other than Gui takes the headless path below.
        var command = LaunchCommand.Parse(e.Args, Environment.CurrentDirectory);

        if (command is not LaunchCommand.Gui gui)
        {
            // The CLI task is not awaited, so OnStartup returns at once and no window is created.
            // The app ends only when RunCliAsync calls Shutdown.
            base.OnStartup(e);
            AppLog.Write("cli", "launch: " + string.Join(" ", e.Args));
            _ = RunCliAsync(command);
            return;
        }

        var request = new ExternalRequest(gui.Intent, gui.Paths);
        var name = SingleInstanceChannel.DefaultBaseName();
        // A null result means another process already owns the channel name, so this one acts as a
        // secondary.
        singleInstance = SingleInstanceChannel.TryBecomePrimary(name);
        if (singleInstance == null)
        {
            // Forwarding waits at most 10 seconds. The callback receives the server's process id
            // and grants it foreground rights only when the id is positive.
            var forwarded = SingleInstanceChannel.TryForward(name, request.Serialize(), TimeSpan.FromSeconds(10),
                processId => { if (processId > 0) AllowSetForegroundWindow(processId); });
            AppLog.Write("app",
                $"second instance: forwarded intent={request.Intent} paths={request.Paths.Count} delivered={forwarded.Delivered} serverPid={forwarded.ServerProcessId} error={forwarded.Error ?? "-"}");
            if (!forwarded.Delivered)
            {
                // The theme is loaded so the warning dialog is styled. Explicit shutdown mode
                // keeps closing the dialog from ending the app before Shutdown(1) sets the exit
                // code.
                ThemeService.Initialize(Resources);
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                ThemedDialog.Warn(Loc.L("Galvilia 已经在运行，但没有响应，文件没能交给它。\n可以关掉正在运行的 Galvilia（必要时在任务管理器里结束它）再试一次。"), "Galvilia");
            }

            // The exit code is 0 when the request was delivered and 1 otherwise.
            Shutdown(forwarded.Delivered ? 0 : 1);
            return;
        }

        // Listening starts before the services and the window are created. Requests arriving later
        // over the pipe go to ExternalEntryPoint.ReceiveFromPipe, and channel messages are logged
        // under "external".
        singleInstance.StartListening(ExternalEntryPoint.ReceiveFromPipe,
            msg => AppLog.Write("external", msg));

        DiagnosticsService.BeginSession();
        PlayerEngine.Start();
        ThemeService.Initialize(Resources);
        LocalAIService.Initialize();

        base.OnStartup(e);

        if (request.Paths.Count > 0)
            AppLog.Write("external", $"launch args: intent={request.Intent} paths={request.Paths.Count}");
        // The primary's own launch request goes through the same Deliver path as forwarded ones,
        // even when it carries no paths.
        ExternalEntryPoint.Deliver(request);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // The watchdog is given the dispatcher only after the window has been shown.
        DiagnosticsService.StartWatchdog(Dispatcher);
        ShellTextSync.SyncInBackground();
    }

    /// <summary>
    /// Runs a transcription job without any window. Explicit shutdown mode keeps the app alive
    /// until the task completes.
    /// </summary>
    private void RunLocalAIWorker(string jobFile)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // UTF-8 without a BOM, with AutoFlush on, so each write reaches the output stream
        // immediately.
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        var stderr = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        // Application.Shutdown must run on the dispatcher thread, hence Dispatcher.Invoke. The
        // exit code is the worker's result, or 3 if the task faulted or was canceled.
        Task.Run(() => Galvilia.Core.LocalAI.LocalTranscribeWorker.Run(jobFile, stdout, stderr))
            .ContinueWith(t => Dispatcher.Invoke(() => Shutdown(t.IsCompletedSuccessfully ? t.Result : 3)));
    }

    /// <summary>
    /// Any exception is logged in full, and its message is written to stderr. Writing to stderr is
    /// itself guarded, and the exit code becomes 1.
    /// </summary>
    private async Task RunCliAsync(LaunchCommand command)
    {
        int code;
        try
        {
            code = await CliHost.RunAsync(command);
        }
        catch (Exception ex)
        {
            AppLog.Write("cli", "crashed: " + ex);
            try { Console.Error.WriteLine(Loc.L("意外错误：") + ex.Message); }
            catch (Exception) { }
            code = 1;
        }

        Shutdown(code);
    }

    /// <summary>
    /// Disposes the pipe, stops the local AI, launches any pending installer, then reports the exit
    /// code to diagnostics.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        singleInstance?.Dispose();
        LocalAIService.Shutdown();
        UpdateService.LaunchPendingInstaller();
        DiagnosticsService.Exit(e.ApplicationExitCode);
        base.OnExit(e);
    }
}

/// <summary>
/// For a non-bool value, Convert returns true and ConvertBack returns false.
/// </summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is bool b ? !b : true;

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is bool b ? !b : false;
}

/// <summary>
/// A whitespace-only string collapses the target, and so does null. Any other non-string value is
/// visible.
/// </summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is string s
            ? (string.IsNullOrWhiteSpace(s) ? Visibility.Collapsed : Visibility.Visible)
            : (value is null ? Visibility.Collapsed : Visibility.Visible);

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Compares the bound value with the ConverterParameter. ConvertBack writes the parameter only for
/// true; false returns Binding.DoNothing, so the source is left unchanged.
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is not null && value.Equals(p);

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is bool b && b ? p! : Binding.DoNothing;
}

/// <summary>
/// Only a boxed true collapses the target. False, null and non-bool values are all visible.
/// </summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Visible only when the value is null.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Each tone maps to a theme token name. Tones not listed, and values that are not a StatusTone,
/// fall back to TextTertiary.
/// </summary>
public sealed class StatusToneToBrushConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        ThemeService.Brush(value is Core.Presentation.StatusTone tone
            ? tone switch
            {
                Core.Presentation.StatusTone.Busy => "AccentText",
                Core.Presentation.StatusTone.Success => "Success",
                Core.Presentation.StatusTone.Warning => "Warning",
                Core.Presentation.StatusTone.Danger => "Danger",
                _ => "TextTertiary",
            }
            : "TextTertiary");

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// A parameter of "bg" selects badge background tokens; any other parameter selects text tokens.
/// For example, Warning with "bg" gives WarningBadgeBg, while any other tint with no parameter
/// gives TextSecondary.
/// </summary>
public sealed class BadgeTintToBrushConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        var warning = value is Core.Presentation.BadgeTint tint && tint == Core.Presentation.BadgeTint.Warning;
        return ThemeService.Brush(p as string == "bg"
            ? (warning ? "WarningBadgeBg" : "NeutralBadgeBg")
            : (warning ? "Warning" : "TextSecondary"));
    }

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// For example, Paused gives Warning. States not listed, and non-QueueJobState values, give
/// TextTertiary.
/// </summary>
public sealed class JobStateToBrushConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        ThemeService.Brush(value is QueueJobState s
            ? s switch
            {
                QueueJobState.Running => "AccentText",
                QueueJobState.Paused => "Warning",
                QueueJobState.Succeeded => "Success",
                QueueJobState.Failed => "Danger",
                _ => "TextTertiary",
            }
            : "TextTertiary");

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Non-string values count as empty and show the target. Unlike NotEmptyToVisibilityConverter, a
/// whitespace-only string counts as non-empty here and collapses it.
/// </summary>
public sealed class EmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Only the first binding's value becomes the text. Extra values are ignored, and an empty array or
/// a null first value gives "".
/// </summary>
public sealed class LiveTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        if (values.Length == 0) return "";
        return values[0]?.ToString() ?? "";
    }

    public object[] ConvertBack(object value, System.Type[] t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Only a boxed true shows the scanning text. Any other value shows the localized
/// ConverterParameter, or the localization of "" when there is no string parameter.
/// </summary>
public sealed class ScanTextConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is true ? Loc.L("正在扫描…") : Loc.L(p as string ?? "");

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Active gives Success and Blocked gives Warning. Every other state, and any non-WatchState value,
/// gives TextQuaternary.
/// </summary>
public sealed class WatchStateToBrushConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        ThemeService.Brush(value is WatchState s
            ? s switch
            {
                WatchState.Active => "Success",
                WatchState.Blocked => "Warning",
                _ => "TextQuaternary",
            }
            : "TextQuaternary");

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>Resolves a theme token name (string) to its brush.</summary>
public sealed class TokenToBrushConverter : IValueConverter
{
    /// <summary>
    /// Null or non-string values fall back to the TextPrimary token.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        ThemeService.Brush(value as string ?? "TextPrimary");

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}

/// <summary>
/// Only an int greater than zero is visible. Zero, negatives and other numeric types such as long
/// are collapsed.
/// </summary>
public sealed class PositiveToVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        value is int i && i > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) =>
        throw new System.NotSupportedException();
}
