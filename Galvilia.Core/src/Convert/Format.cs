/*
 * Turns byte counts and seconds into short display strings for the UI and tests.
 */
namespace Galvilia.Core.Convert;

/// <summary>界面呈现辅助。纯逻辑，放在 Core 里供 UI 与测试共用。</summary>
public static class Format
{
    public static string FileSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int u = 0;
        while (value >= 1024 && u < units.Length - 1) { value /= 1024; u++; }
        // Values under 1024 print exact bytes; 1536 prints "1.5 KB", and TB is the highest unit.
        return u == 0 ? $"{bytes} B" : $"{value:0.#} {units[u]}";
    }

    public static string Duration(double seconds)
    {
        if (seconds <= 0 || double.IsNaN(seconds)) return "--:--";
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }
}
