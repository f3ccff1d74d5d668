using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Galvilia.Core.Integration;

namespace Galvilia.App.Services;

/// <summary>
/// Routes external requests that arrive on the pipe (from a second instance handing off its launch)
/// into the main window, and buffers them until the main window is ready to receive them.
///
/// A request can arrive before the main window has finished loading, so requests are buffered until <see cref="Attach"/>
/// hooks up the handler; anything already waiting at that point is scheduled right away.
/// </summary>
public static class ExternalEntryPoint
{
    // A second instance can forward several messages in quick succession ("Open with" on three files sends three), so deliveries
    // are debounced and handed over together. This is low enough that an ordinary double-launch still feels instantaneous.
    static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(450);

    // Requests waiting for the handler to be attached or for the debounce to elapse.
    static readonly List<ExternalRequest> pending = new();
    /// <summary>
    /// pending, handler, timer and processing are touched only on the UI thread, which is why the
    /// pipe reader marshals through the Dispatcher.
    /// </summary>
    static Func<ExternalRequest, Task>? handler;
    static DispatcherTimer? timer;
    static bool processing;

    /// <summary>
    /// Entry point for the single-instance pipe. Runs on a background thread, because the pipe reader cannot afford to block
    /// while it waits for the window to exist or for a slow handler, so everything touching the UI is marshalled through the Dispatcher.
    /// </summary>
    public static void ReceiveFromPipe(string line)
    {
        var request = ExternalRequest.TryParse(line);
        if (request is null)
        {
            AppLog.Write("external", "ignored malformed message from second instance");
            return;
        }
        AppLog.Write("external", $"forwarded from second instance: intent={request.Intent} paths={request.Paths.Count}");
        // Current is null while the app is shutting down, and the request is then dropped.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Deliver(request));
    }

    /// <summary>Buffer a request and bring the main window forward. Safe before and after the window exists.</summary>
    public static void Deliver(ExternalRequest request)
    {
        BringMainWindowToFront();
        // An empty request still raises the window, which is all a plain second launch asks for.
        if (request.Paths.Count == 0)
        {
            return;
        }
        pending.Add(request);
        if (handler is null)
        {
            // GUI main: Console.Error is invisible for this build (OutputType=WinExe), the app log is the only trace of a launch request.
            AppLog.Write("external", $"buffered until app ready: {request.Paths.Count} path(s)");
            return;
        }
        Schedule();
    }

    /// <summary>
    /// The main window has finished its initial load. Hook the delivery point and start the first import.
    /// </summary>
    public static void Attach(Func<ExternalRequest, Task> onRequest)
    {
        handler = onRequest;
        if (pending.Count > 0)
        {
            Schedule();
        }
    }

    private static void Schedule()
    {
        // Restarting the timer on every delivery means the handler only runs once 450 ms pass
        // without a new request.
        timer ??= new DispatcherTimer(DispatcherPriority.Normal) { Interval = Debounce };
        // Removing first keeps OnTick subscribed exactly once, however often Schedule runs.
        timer.Tick -= OnTick;
        timer.Tick += OnTick;
        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// async void because it is an event handler; the per-request catch keeps handler exceptions
    /// from reaching the dispatcher.
    /// </summary>
    private static async void OnTick(object? sender, EventArgs e)
    {
        timer?.Stop();
        if (processing || handler is null)
        {
            // Work that scheduled while a handler was still running: it is picked up again in the next tick instead of being lost.
            if (pending.Count > 0)
            {
                Schedule();
            }
            return;
        }
        // Set before the first await, so a tick that fires while a handler is awaiting backs off
        // instead of draining concurrently.
        processing = true;
        try
        {
            // Drain until empty: requests delivered while a handler runs are picked up in the same pass.
            while (pending.Count > 0)
            {
                // Coalesce takes the buffer, and it is cleared before awaiting, so requests added
                // meanwhile land in the next loop pass.
                var ready = ExternalRequest.Coalesce(pending);
                pending.Clear();
                foreach (var request in ready)
                {
                    try { await handler(request); }
                    catch (Exception ex) { AppLog.Write("external", "handler threw: " + ex); }   // evidence before the next handler starts
                }
            }
        }
        finally
        {
            processing = false;
        }
    }

    /// <summary>
    /// Shows, restores, and focuses the main (Start) window so a second instance's hand-off is visible. The best-effort activate can be refused under
    /// foreground lock; the result is logged and nothing is surfaced to the user.
    /// </summary>
    public static void BringMainWindowToFront()
    {
        var win = System.Windows.Application.Current?.MainWindow;
        if (win is null)
        {
            return;
        }
        if (!win.IsVisible)
        {
            win.Show();
        }
        if (win.WindowState == WindowState.Minimized)
        {
            win.WindowState = WindowState.Normal;
        }
        // Activate returns false when Windows refuses to give focus.
        bool activated = win.Activate();
        AppLog.Write("external", $"bring to front: activated={activated}");
    }
}
