using System.Diagnostics;
using Galvilia.Core.Diagnostics;

namespace Galvilia.Core.Queue;

/// <summary>
/// "Shut the computer down when the queue is done": when a run ends while <see cref="Armed"/>, the switch
/// turns itself off and, once <see cref="Confirm"/> (the App's countdown window) lets it, Windows shuts down.
/// Nothing happens while either is unset, and never off Windows.
/// </summary>
public static class QueueShutdown
{
    /// <summary>The queue panel's switch; it holds for one run.</summary>
    public static bool Armed { get; set; }

    /// <summary>Shows the countdown; false when the user cancelled it.</summary>
    public static Func<bool>? Confirm { get; set; }

    public static void Attach(ConvertQueue queue) => queue.RunCompleted += ran =>
    {
        if (!Armed || ran.Count == 0) return;
        Armed = false;
        if (Confirm?.Invoke() != true || !OperatingSystem.IsWindows()) return;
        Diag.Info("queue", "queue done: shutting down");
        Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 0") { UseShellExecute = false, CreateNoWindow = true });
    };
}
