/*
 * Produces single-frame PNG images with ffmpeg for style previews: a frame grabbed from a video
 * and optionally scaled down, a frame with ASS subtitle text burned in, or a dark gray placeholder
 * canvas when there is no video. All three build an ffmpeg argument list and hand it to Run. Run
 * waits up to 60 seconds and treats a nonzero exit code, or a missing or empty output file, as
 * failure. Compose writes the subtitle text to a temp file, returns the PNG bytes read back, and
 * deletes both temp files.
 */
using System.Globalization;
using System.Text;
using Galvilia.Core.Convert;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Batch;

/// <summary>预览页的一条动态文本。</summary>
public sealed record PreviewText(string Text, bool IsSample, string Note, double TimeSeconds, bool NothingReal = false);

/// <summary>预览帧与字幕预览的纯逻辑。</summary>
public static class BatchStylePreview
{
    public const int LivePreviewMaxHeight = 540;
    public const string SampleSecondLine = "This line shows the second row";
    public static string SampleCueText => Loc.L("这是一行示例字幕，用来检查字号和位置");

    /// <summary>抽一帧。seek 放在 -i 之前。maxHeight=null 表示不缩放，原尺寸出图。</summary>
    public static async Task ExtractFrameAsync(
        FfmpegPaths paths,
        string video,
        double seekSeconds,
        int? maxHeight,
        int sourceHeight,
        string outputPng,
        CancellationToken ct)
    {
        // The capital V in 0:V:0 selects the first video stream while excluding attached pictures
        // such as cover art. Putting -ss before -i makes ffmpeg seek on the input.
        var args = new List<string>
        {
            "-hide_banner", "-v", "error", "-y",
            "-ss", Seconds(seekSeconds),
            "-i", video,
            "-map", "0:V:0",
            "-frames:v", "1",
        };
        // Scaling happens only when a limit is given and the source is taller than it. For
        // example, a 1080-row source with a limit of 540 gets the scale filter, while a 480-row
        // source keeps its size.
        if (maxHeight is { } max && sourceHeight > max)
            args.AddRange(["-vf", ConvertArguments.ScaleFilter(max)]);
        args.AddRange(["-f", "image2", "-c:v", "png", outputPng]);
        await Run(paths, args, outputPng, ct).ConfigureAwait(false);
    }

    /// <summary>帧 + 字幕 → 临时文件，读回字节返回，临时文件随后删除。</summary>
    public static async Task<byte[]> ComposeAsync(
        FfmpegPaths paths,
        string input,
        double? seekSeconds,
        string assText,
        string? fontsDir,
        CancellationToken ct)
    {
        var folder = SubtitleRasterizer.TempDir();
        var ass = Path.Combine(folder, $"batch-preview-{Guid.NewGuid():N}.ass");
        // Separate GUIDs per file keep concurrent previews in the shared temp folder from
        // overwriting each other.
        var png = Path.Combine(folder, $"batch-preview-{Guid.NewGuid():N}.png");
        // UTF-8 without a byte order mark, so the subtitle file does not start with a BOM.
        await File.WriteAllTextAsync(ass, assText, new UTF8Encoding(false), ct).ConfigureAwait(false);
        try
        {
            var args = new List<string> { "-hide_banner", "-v", "error", "-y" };
            // Without a seek value no -ss is passed, so the first decodable frame is used.
            if (seekSeconds is { } seek)
                args.AddRange(["-ss", Seconds(seek)]);
            args.AddRange([
                "-i", input,
                "-map", "0:V:0",
                "-frames:v", "1",
                "-vf", SubtitleRasterizer.Filter(ass, fontsDir, false),
                "-f", "image2",
                "-c:v", "png",
                png,
            ]);
            await Run(paths, args, png, ct).ConfigureAwait(false);
            return await File.ReadAllBytesAsync(png, ct).ConfigureAwait(false);
        }
        finally
        {
            // Deletion errors are swallowed so that cleanup cannot replace the returned bytes or
            // the exception already in flight.
            try { File.Delete(ass); } catch { }
            try { File.Delete(png); } catch { }
        }
    }

    /// <summary>没有视频时给样式一张暗灰底图当画布。</summary>
    public static async Task CreatePlaceholderAsync(FfmpegPaths paths, VideoOrientation orientation, string outputPng, CancellationToken ct)
    {
        // 每 80px 一条浅色横线，让画面位置和字幕边距看得出来
        var size = orientation == VideoOrientation.Portrait ? "270x480" : "854x480";
        var args = new List<string>
        {
            "-hide_banner", "-v", "error", "-y",
            "-f", "lavfi",
            "-i", $"color=c=0x4A4C52:s={size}:r=1",
            "-vf", "drawgrid=w=iw:h=80:t=1:c=white@0.08",
            "-frames:v", "1",
            "-f", "image2",
            "-c:v", "png",
            outputPng,
        };
        await Run(paths, args, outputPng, ct).ConfigureAwait(false);
    }

    private static async Task Run(FfmpegPaths paths, IReadOnlyList<string> args, string expectedOutput, CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(paths.FfmpegExe, args, null, ct, TimeSpan.FromSeconds(60)).ConfigureAwait(false);
        // Checked after the process returns, so a cancelled run surfaces as cancellation rather
        // than as a missing-output error.
        ct.ThrowIfCancellationRequested();
        if (result.ExitCode != 0 || !File.Exists(expectedOutput) || new FileInfo(expectedOutput).Length == 0)
        {
            // Only the last three stderr lines go into the message, joined with spaces.
            var tail = string.Join(" ", result.StdErrLines.TakeLast(3));
            throw new InvalidOperationException(result.TimedOut
                ? Loc.L("取帧超时（60 秒）")
                : Loc.Lf("ffmpeg 没能出图（退出码 {0}）{1}", result.ExitCode, tail.Length > 0 ? Loc.Lf("：{0}", tail) : ""));
        }
    }

    /// <summary>
    /// Negative times clamp to zero, and the invariant culture keeps a dot separator. For example,
    /// 12.34567 becomes "12.346" and -2 becomes "0".
    /// </summary>
    private static string Seconds(double s) => Math.Max(0, s).ToString("0.###", CultureInfo.InvariantCulture);
}
