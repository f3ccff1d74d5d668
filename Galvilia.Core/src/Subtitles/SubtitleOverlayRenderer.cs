using System.Security.Cryptography;
using System.Text;
using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// 把一段 ASS（单条字幕）画成透明底的 RGBA 位图，给播放器叠加层用：ffmpeg 在透明画面上跑 libass，
/// 输出原始 RGBA。结果按 key（ASS 正文 + 像素尺寸）缓存，最近的 <see cref="CacheLimit"/> 张留着。
/// </summary>
public sealed class SubtitleOverlayRenderer(FfmpegPaths paths, string? fontsDir)
{
    public const int CacheLimit = 64;

    private readonly object gate = new();
    private readonly Dictionary<string, SubtitleRaster> cache = new();
    private readonly Queue<string> order = new();

    /// <summary>The same script at another pixel size is another raster, so the size is part of the key.</summary>
    public static string KeyFor(string ass, int width, int height)
        => $"{width}x{height}:{System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ass)))}";

    public SubtitleRaster? Cached(string key)
    {
        lock (gate) return cache.GetValueOrDefault(key);
    }

    /// <summary>
    /// Renders the first frame of <paramref name="ass"/> at <paramref name="width"/>×<paramref name="height"/>
    /// and caches it under <paramref name="key"/>. Throws OperationCanceledException when cancelled and
    /// InvalidOperationException when ffmpeg draws nothing usable.
    /// </summary>
    public async Task<SubtitleRaster> RenderAsync(string key, string ass, int width, int height, CancellationToken ct)
    {
        var stem = Path.Combine(SubtitleRasterizer.TempDir(), $"overlay-{Guid.NewGuid():N}");
        string assPath = stem + ".ass", rawPath = stem + ".rgba";
        try
        {
            await File.WriteAllTextAsync(assPath, ass, ct).ConfigureAwait(false);
            var result = await ProcessRunner.RunAsync(paths.FfmpegExe,
            [
                "-hide_banner", "-v", "error", "-y",
                "-f", "lavfi", "-i", $"color=c=black@0:s={width}x{height}:d=1,format=rgba",
                "-vf", SubtitleRasterizer.Filter(assPath, fontsDir),
                "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgba", rawPath,
            ], cancellationToken: ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var rgba = result.ExitCode == 0 && File.Exists(rawPath) ? await File.ReadAllBytesAsync(rawPath, ct).ConfigureAwait(false) : [];
            if (rgba.Length != width * height * 4)
                throw new InvalidOperationException($"subtitle overlay render failed (exit {result.ExitCode}): {string.Join('\n', result.StdErrLines.TakeLast(5))}");

            var raster = WithInkBounds(width, height, rgba);
            lock (gate)
            {
                if (cache.TryAdd(key, raster)) order.Enqueue(key);
                while (order.Count > CacheLimit) cache.Remove(order.Dequeue());
            }
            return raster;
        }
        finally
        {
            foreach (var p in new[] { assPath, rawPath })
                try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // The inclusive box of pixels with any alpha; none at all leaves Right < Left (an empty raster).
    private static SubtitleRaster WithInkBounds(int width, int height, byte[] rgba)
    {
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (rgba[(y * width + x) * 4 + 3] == 0) continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = y;
            }
        return right < 0 ? new(width, height, rgba, 0, 0, -1, -1) : new(width, height, rgba, left, top, right, bottom);
    }
}
