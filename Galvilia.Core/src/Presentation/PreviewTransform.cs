using System.Globalization;
using System.Linq;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Pure geometry and labels for the video preview: aspect-fit of a (possibly rotated) frame into
/// a box, pointer mapping for rotated content, and the speed text.
/// </summary>
public static class PreviewTransform
{
    /// <summary>90/270 are the sideways rotations.</summary>
    public static bool IsSideways(int rotation) => rotation == 90 || rotation == 270;

    /// <summary>Anything other than a quarter rotation normalizes to 0.</summary>
    public static int Normalize(int rotation) => Rotations.Contains(rotation) ? rotation : 0;

    public static string SpeedLabel(double speed)
        => speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";

    /// <summary>
    /// Centers the largest rect of the displayed aspect inside w×h. For 90/270 the displayed aspect is
    /// 1/aspect and the native (unrotated) size swaps width and height. An unmeasured box or an
    /// unknown/non-finite aspect yields an all-zero result.
    /// </summary>
    public static (double X, double Y, double W, double H, double NativeW, double NativeH)
        Fit(double w, double h, double aspect, int rotation)
    {
        // Written as negated comparisons so NaN widths, heights or aspects also fail and return
        // all zeros.
        if (!(w > 0) || !(h > 0) || !(aspect > 0) || !double.IsFinite(aspect))
            return (0, 0, 0, 0, 0, 0);
        double ratio = IsSideways(rotation) ? 1 / aspect : aspect;
        // Fit to width first; if that is too tall, fit to height instead. E.g. box 1000×1000,
        // aspect 16/9 rotated 90: ratio 0.5625, height-limited to 562.5×1000, native 1000×562.5.
        double ww = w, hh = w / ratio;
        if (hh > h) { hh = h; ww = h * ratio; }
        double nw, nh;
        // Native size is the frame before rotation, so sideways rotations swap the fitted width
        // and height back.
        if (!IsSideways(rotation)) { nw = ww; nh = hh; }
        else { nw = hh; nh = ww; }
        return ((w - ww) / 2, (h - hh) / 2, ww, hh, nw, nh);
    }

    /// <summary>Maps a screen-space offset to the content's own axes for the given rotation.</summary>
    public static (double X, double Y) ScreenToContent(double dx, double dy, int rotation)
        => Normalize(rotation) switch
        {
            90 => (dy, -dx),
            180 => (-dx, -dy),
            270 => (-dy, dx),
            _ => (dx, dy),
        };

    /// <summary>
    /// Normalize depends on this list, so only these four values survive as rotations.
    /// </summary>
    public static readonly int[] Rotations = [0, 90, 180, 270];

    public static readonly double[] Speeds = [0.5, 0.75, 1.0, 1.2, 1.5, 2.0, 2.5, 3.0];
}
