using System.Globalization;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// Timecode parsing and formatting for the trim/rename UIs.
/// 
/// ffmpeg takes <c>ss</c>/<c>t</c> as seconds-with-decimals or colon-separated
/// fields with decimal seconds. Entered values pass here first, never straight
/// through to a command line.
/// </summary>
public static class Timecode
{
    /// <summary>
    /// Seconds, or null when <c>text</c> isn't a timecode ffmpeg
    /// would accept: up to three colon-separated fields, leading
    /// fields whole, last field seconds (fractions allowed), every field a finite
    /// non-negative number.
    /// </summary>
    public static double? Parse(string? text)
    {
        // A null or blank entry yields null, never zero.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        var fields = trimmed.Split(':');
        // More than three fields cannot be read as hours:minutes:seconds.
        if (fields.Length > 3)
        {
            return null;
        }

        double seconds = 0;
        for (var i = 0; i < fields.Length; i++)
        {
            // AllowDecimalPoint admits no sign, exponent or thousands separator, so "-5" or "1e3"
            // are rejected.
            if (!double.TryParse(fields[i], NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var value) ||
                !double.IsFinite(value))
            {
                return null;
            }

            // Only the last field may have a fraction, so "1.5:00" is rejected.
            if (i < fields.Length - 1 && value != Math.Floor(value))
            {
                return null;
            }

            // Horner-style accumulation: "1:02:03.5" becomes (1*60+2)*60+3.5 = 3723.5. Leading
            // fields are not range-checked, so "90" minutes is accepted.
            seconds = seconds * 60 + value;
        }

        return seconds;
    }

    /// <summary>
    /// Display form: <c>MM:SS.mmm</c>, with an hours field
    /// only when needed. Milliseconds matter here: trimming is exactly where a
    /// fraction of a frame counts.
    /// </summary>
    public static string Format(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0)
        {
            return "--:--.---";
        }

        // Rounding once to whole milliseconds before splitting avoids a carry showing up as
        // ".1000"; 59.9996 gives 01:00.000.
        var milliseconds = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        var ms = milliseconds % 1000;
        var totalSeconds = milliseconds / 1000;
        var s = totalSeconds % 60;
        var minutes = (totalSeconds / 60) % 60;
        var hours = totalSeconds / 3600;
        var core = $"{minutes:00}:{s:00}.{ms:000}";
        // Hours are left unpadded and unbounded, e.g. 3723.5 becomes "1:02:03.500".
        return hours > 0 ? $"{hours}:{core}" : core;
    }
}
