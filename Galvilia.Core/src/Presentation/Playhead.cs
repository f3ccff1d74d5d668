using Galvilia.Core.Convert;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Pure conversion between the player's position ticks (1 s = 10 000 000 ticks) and the
/// ffmpeg/ffprobe currency: SECONDS and the trim timecode text. No Avalonia, no media stack.
/// </summary>
public static class Playhead
{
    public const long TicksPerSecond = 10_000_000L;

    /// <summary>ticks → seconds.</summary>
    public static double ToSeconds(long ticks) => ticks / (double)TicksPerSecond;

    /// <summary>
    /// ticks → the trim-box timecode string, exactly what <see cref="Timecode.Format"/> yields for the
    /// same seconds. Clamped to [0, durationSeconds] when the duration is known; durationSeconds ≤ 0
    /// leaves the upper end unclamped.
    /// </summary>
    public static string ToTrimText(long ticks, double durationSeconds)
    {
        double seconds = ToSeconds(ticks);
        // A non-finite seconds value becomes 0, so the timecode text is always formattable.
        if (!double.IsFinite(seconds)) seconds = 0;
        // The lower bound is applied after the upper one, so a non-positive duration still never
        // gives negative text.
        if (durationSeconds > 0) seconds = System.Math.Min(seconds, durationSeconds);
        return Timecode.Format(System.Math.Max(0, seconds));
    }

    /// <summary>ticks → the milliseconds a seek uses, clamped to [0, int.MaxValue].</summary>
    public static int RealignSeekMs(long ticks)
        => (int)System.Math.Clamp(ticks / 10_000L, 0, int.MaxValue);

    /// <summary>The transport readout "pos / total", both as trim timecodes, never negative.</summary>
    public static string TransportText(long ticks, double durationSeconds)
        => Timecode.Format(System.Math.Max(0, ToSeconds(ticks))) + " / " + Timecode.Format(System.Math.Max(0, durationSeconds));
}
