using System.Text.Json;

namespace Galvilia.Core.Diagnostics;

/// <summary>
/// The "a run is going on" marker, <c>running.json</c> in the log folder: written when the window is up,
/// deleted by a normal exit. A marker found at the next start means that run ended some other way.
/// </summary>
public sealed record SessionMarker(int Pid, string Version, DateTime StartedAt)
{
    public const string FileName = "running.json";

    /// <summary>Writes this run's marker; returns the previous run's when it was left behind (null after a
    /// clean exit, or when it cannot be read).</summary>
    public static SessionMarker? Begin(string dir, int pid, string version, DateTime startedAt)
    {
        var path = Path.Combine(dir, FileName);
        SessionMarker? leftover = null;
        try { if (File.Exists(path)) leftover = JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Diag.Warn("app", $"session marker unreadable: {e.Message}");
        }
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(new SessionMarker(pid, version, startedAt)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("app", $"session marker not written: {e.Message}");
        }
        return leftover;
    }

    /// <summary>A normal exit: the marker goes.</summary>
    public static void End(string dir)
    {
        try { File.Delete(Path.Combine(dir, FileName)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diag.Warn("app", $"session marker not removed: {e.Message}");
        }
    }
}
