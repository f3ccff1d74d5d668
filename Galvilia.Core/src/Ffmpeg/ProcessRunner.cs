using System.Diagnostics;
using System.Text;
using Galvilia.Core.Diagnostics;

namespace Galvilia.Core.Ffmpeg;

/// <summary>Outcome of an external command.</summary>
public sealed record ProcessResult(int ExitCode, string StdOut, IReadOnlyList<string> StdErrLines,
    bool WasCancelled, bool TimedOut);

/// <summary>
/// Runs processes with cancel/timeout/lifecycle logging: Diag records the exact command line, the exit
/// code and the elapsed time of every run, and the captured stderr tail whenever one fails.
/// StopAsync's graceful-then-Kill tail stops the whole process tree.
/// </summary>
public static class ProcessRunner
{
    /// <summary>How long the graceful <c>q</c> (ffmpeg's write-the-trailer-and-exit) gets before StopAsync resorts to Kill.</summary>
    public static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(5);

    /// <summary>How many of a failed process's final stderr lines go into the log.</summary>
    public const int StdErrTailLines = 80;

    // The current output observer. It is an AsyncLocal, not a parameter, so that it follows
    // the logical flow of control across awaits and only processes started there report to it.
    private static readonly AsyncLocal<Action<string, bool>?> outputTap = new();

    /// <summary>
    /// Calls <paramref name="onLine"/> (<c>isStdErr</c> false for stdout) with each command line and every
    /// output line of the processes started on this logical flow of control until the scope is disposed.
    /// Scopes nest and restore what was there before.
    /// </summary>
    public static IDisposable TapOutput(Action<string, bool>? onLine)
    {
        var previous = outputTap.Value;
        // A null handler is stored too, which turns tapping off inside this scope even if an outer
        // scope set one.
        outputTap.Value = onLine;
        return new TapScope(previous);
    }

    private sealed class TapScope(Action<string, bool>? previous) : IDisposable
    {
        /// <summary>
        /// This restores the value captured at creation, so scopes have to be disposed in reverse
        /// order of creation or an inner handler comes back.
        /// </summary>
        public void Dispose() => outputTap.Value = previous;
    }

    private static void SafeTap(Action<string, bool>? tap, string line, bool isStdErr)
    {
        if (tap is null) return;
        try { tap(line, isStdErr); }
        catch (Exception) { } // never break the run being observed
    }

    /// <summary>
    /// Runs a process, streaming stdout lines to <paramref name="onStdOutLine"/>.
    /// If <paramref name="timeout"/> is null there is no timeout.
    /// </summary>
    /// <param name="onStarted">Invoked synchronously with the started process right after the output readers attach;
    /// its standard input is still open, so ffmpeg can be sent <c>q</c>.</param>
    /// <param name="onStdErrLine">Invoked (on the output-draining thread) for every stderr line as it arrives
    /// — ffmpeg's own progress/diagnostic stream.</param>
    public static async Task<ProcessResult> RunAsync(
        string exe,
        IEnumerable<string> args,
        Action<string>? onStdOutLine = null,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = default,
        Action<Process>? onStarted = null,
        Action<string>? onStdErrLine = null)
    {
        ProcessStartInfo psi = new(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // Without these, .NET decodes with the console output code page, which garbles
            // non-ASCII file names in the tool's output. UTF-8 in and out.
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each element on its own, so file names with spaces or quotes stay
        // single arguments.
        foreach (string arg in args) psi.ArgumentList.Add(arg);

        using Process proc = new()
        {
            StartInfo = psi,
            // For WaitForExitAsync; enabled before Start().
            EnableRaisingEvents = true,
        };

        var stdoutSb = new StringBuilder();
        List<string> stderr = new();
        // The readers signal when their stream ends (a null line), so the result is only
        // snapshotted once they are done or a short grace period has passed.
        var stdoutDone = new TaskCompletionSource();
        var stderrDone = new TaskCompletionSource();
        // Captured here, at spawn: the callbacks fire on another thread.
        Action<string, bool>? tap = outputTap.Value;
        proc.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the stream; it is not a line of output.
            if (e.Data is null) { stdoutDone.TrySetResult(); return; }
            lock (stdoutSb) stdoutSb.AppendLine(e.Data);
            onStdOutLine?.Invoke(e.Data);
            SafeTap(tap, e.Data, false);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) { stderrDone.TrySetResult(); return; }
            lock (stderr) stderr.Add(e.Data);
            onStdErrLine?.Invoke(e.Data);
            SafeTap(tap, e.Data, true);
        };

        // The command line first, so an observer sees what was spawned before its output.
        string cmdline = CommandLineText.Format(exe, psi.ArgumentList);
        // The command line goes to the tap flagged as stderr, next to the tool's diagnostics.
        SafeTap(tap, cmdline, true);
        var sw = Stopwatch.StartNew();
        proc.Start();
        // The id is read straight after Start, while the process surely exists, because it is
        // needed again for the end log line after the Process may be gone.
        int pid = proc.Id;
        Diag.Info("process", $"start pid={pid}: {cmdline}");
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        // Called after both readers are attached, so nothing written before a handler could see it
        // is lost.
        onStarted?.Invoke(proc);

        bool cancelled = false, timedOut = false;
        // With no timeout this source is never cancelled, so only the caller's token can end the
        // wait early.
        using var timeoutCts = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            await proc.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            // When both fire, the caller's token takes precedence and the run counts as cancelled,
            // not timed out.
            cancelled = cancellationToken.IsCancellationRequested;
            timedOut = !cancelled;
            await StopAsync(proc);
        }

        // Exit can come before the last buffered lines are delivered; this waits for both streams
        // to end, at most 2 s, so a stuck reader cannot hang the call.
        await Task.WhenAny(Task.WhenAll(stdoutDone.Task, stderrDone.Task), Task.Delay(2000));

        string stdout; lock (stdoutSb) stdout = stdoutSb.ToString();
        List<string> stderrTail; lock (stderr) stderrTail = new List<string>(stderr);
        // -1 stands for a process that is still running after the stop attempt.
        int exitCode = proc.HasExited ? proc.ExitCode : -1;
        LogEnd(pid, Path.GetFileName(exe), exitCode, sw.Elapsed, cancelled, timedOut, stderrTail);
        return new ProcessResult(exitCode, stdout, stderrTail, cancelled, timedOut);
    }

    /// <summary>Logs a finished process's exit code + elapsed; a failed or timed-out run also logs its stderr tail.</summary>
    private static void LogEnd(int pid, string name, int exitCode, TimeSpan elapsed, bool cancelled, bool timedOut, IReadOnlyList<string> stderr)
    {
        string head = $"end pid={pid} ({name}): exit={exitCode} elapsed={elapsed.TotalMilliseconds:0} ms";
        if (cancelled) { Diag.Info("process", $"{head} (cancelled)"); return; }
        if (exitCode == 0 && !timedOut) { Diag.Info("process", head); return; }
        // Only the last 80 lines are logged; with 200 captured lines, lines 121 to 200 are
        // written.
        IEnumerable<string> stderrTail = stderr.Skip(Math.Max(0, stderr.Count - StdErrTailLines));
        Diag.Error("process", $"{head}{(timedOut ? " (timed out)" : "")}; stderr (last {StdErrTailLines} lines):\n{string.Join("\n", stderrTail)}");
    }

    private static async Task StopAsync(Process proc)
    {
        if (proc.HasExited) return;
        try
        {
            // ffmpeg reads q on stdin as a request to finish the file and exit. Writing fails if
            // the process has already closed its input, which is ignored.
            await proc.StandardInput.WriteAsync("q");
            await proc.StandardInput.FlushAsync();
            proc.StandardInput.Close();
        }
        catch (Exception)
        {
        }

        using var grace = new CancellationTokenSource(GracefulStopTimeout);
        try
        {
            await proc.WaitForExitAsync(grace.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill covers children too. Errors are swallowed because the process may exit in
            // between, and the final wait makes ExitCode readable afterwards.
            try { proc.Kill(entireProcessTree: true); }
            catch (Exception) { }
            try { await proc.WaitForExitAsync(default); }
            catch (Exception) { }
        }
    }
}
