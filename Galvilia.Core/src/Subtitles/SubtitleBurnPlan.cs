using System.Globalization;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Subtitles;

/// Plan for burning subtitles into the picture: how big the frame is, which ffmpeg filters and
/// encoder arguments get used, and what a finished file is checked against. Like SubtitleMuxPlan,
/// it is pure string work and safe to unit test.
public sealed record SubtitleBurnPlan(int OutputHeight, bool Scales, int VideoKbps, int AudioKbps)
{
    /// Size and bitrate targets: the resolution cap, then the requested bitrate modes
    /// (source, custom kbps, or resolution-matched automatic).
    public static SubtitleBurnPlan Create(MediaInfo source, SubtitleBurnJob job)
    {
        // The resolution cap decides OutputHeight; Scales is true whenever that differs from the
        // source height, so a cap above the source height leaves the frame unscaled.
        int outH = SubtitleBurnResolution.OutputHeight(source.Height, job.MaxHeight);
        bool scales = outH != source.Height;
        int autoVideo = BitrateModes.AutoVideoKbps(outH);
        // Probed bitrates are in bits per second and are divided down to kbps; a missing or zero
        // rate gives 0, which sends Source mode to the automatic branch.
        int sourceVideo = (int)((source.PrimaryVideo?.BitRate ?? 0) / 1000);
        // When scaling, the source bitrate is capped by the automatic rate for the new height,
        // e.g. 8000 kbps source scaled to a height rated 2500 gives 2500.
        int video = job.VideoBitrateMode switch
        {
            BitrateMode.Source when sourceVideo > 0 => scales ? Math.Min(sourceVideo, autoVideo) : sourceVideo,
            BitrateMode.Custom => job.VideoCustomKbps,
            _ => sourceVideo > 0 && !scales ? Math.Min(sourceVideo, autoVideo) : autoVideo,
        };
        int sourceAudio = (int)((source.AudioStreams.FirstOrDefault()?.BitRate ?? 0) / 1000);
        int audio = job.AudioBitrateMode switch
        {
            BitrateMode.Source when sourceAudio > 0 => sourceAudio,
            BitrateMode.Custom => job.AudioCustomKbps,
            _ => BitrateModes.AutoAudioKbps,
        };
        // Clamping keeps even a zero or absurd custom value inside 150..100000 kbps video and
        // 32..512 kbps audio.
        return new SubtitleBurnPlan(outH, scales, Math.Clamp(video, BitrateModes.MinVideoKbps, BitrateModes.MaxVideoKbps), Math.Clamp(audio, BitrateModes.MinAudioKbps, BitrateModes.MaxAudioKbps));
    }

    /// <summary>
    /// Width keeps the source aspect and is rounded to an even number, never below 2; e.g.
    /// 1918x1080 scaled to 720 gives 1278.7, halved 639.3, rounded 639, doubled 1278.
    /// </summary>
    public int ScaledWidth(MediaInfo source)
    {
        if (Scales && source.Height > 0)
            return Math.Max(2, (int)Math.Round((double)source.Width * OutputHeight / source.Height / 2) * 2);
        return source.Width;
    }

    /// Output frame (width, height) after scaling and rotation.
    public (int Width, int Height) FrameSize(MediaInfo source, SubtitleBurnJob job)
        => BurnRotation.SwapsAxes(job.Rotation)
            ? (OutputHeight, ScaledWidth(source))
            : (ScaledWidth(source), OutputHeight);

    /// ffmpeg arguments for one pass. `encoder` is the name to use (may be a CPU fallback),
    /// `assPath` the styled subtitle file, `watermarkAssPath` an extra styled file for a text
    /// watermark. `pass` is 0 (single pass), 1 (probe, discard) or 2 (final). `source` drives the
    /// input path and the frame size.
    public List<string> Arguments(
        MediaInfo source,
        SubtitleBurnJob job,
        string encoder,
        string assPath,
        string outputPath,
        string? watermarkAssPath = null,
        int pass = 0,
        string? passLogFile = null)
    {
        var a = new List<string> { "-hide_banner", "-y" };
        a.AddRange(InputArguments(source, job));
        a.AddRange(["-progress", "pipe:1", "-nostats"]);
        var (vf, overlayTail) = VideoFilters(source, job, assPath, watermarkAssPath);
        // An image watermark needs a second input, so the whole chain moves into -filter_complex
        // and the labelled output is mapped instead of the first video stream.
        bool complex = job.Watermark is { IsImage: true };
        a.AddRange(complex
            ? ["-filter_complex", vf, "-map", overlayTail]
            : ["-map", "0:V:0?"]);
        // The probe pass maps no audio and ends with -an, writing to the null muxer; only passes 0
        // and 2 carry the audio map and encode.
        if (pass != 1)
            a.AddRange(["-map", job.AudioStreamIndex is { } idx ? $"0:{idx}" : "0:a?"]);
        a.AddRange(["-c:v", encoder]);
        a.AddRange(RateArguments(encoder, job.Encoding));
        a.AddRange(["-pix_fmt", "yuv420p"]);
        // -vf is added only when no filter_complex was used, since ffmpeg rejects both on the same
        // output.
        if (job.Watermark is not { IsImage: true }) a.AddRange(["-vf", vf]);
        if (pass is 1 or 2) a.AddRange(["-pass", pass.ToString(CultureInfo.InvariantCulture), "-passlogfile", passLogFile ?? "ffmpeg2pass"]);
        if (pass == 1)
        {
            a.AddRange(["-an", "-f", "null", "NUL"]);
            return a;
        }
        a.AddRange(["-c:a", "aac", "-b:a", $"{AudioKbps}k"]);
        a.AddRange(FastStart.Arguments(job.Container, job.FastStart));
        a.AddRange(["-f", ConvertArguments.MuxerFor(job.Container), outputPath]);
        return a;
    }

    public List<string> PreviewArguments(
        MediaInfo source,
        SubtitleBurnJob job,
        string assPath,
        string watermarkAssPath,
        double seconds,
        string pngPath)
    {
        // The preview reuses the burn filters on a one-second range starting at the requested
        // time, with negative times treated as 0.
        var preview = job with { TimeRange = new BurnTimeRange(Math.Max(0, seconds), Math.Max(0, seconds) + 1) };
        var a = new List<string> { "-hide_banner", "-v", "error", "-y", "-nostdin" };
        a.AddRange(InputArguments(source, preview));
        var (vf, overlayTail) = VideoFilters(source, preview, assPath, watermarkAssPath);
        bool complex = preview.Watermark is { IsImage: true };
        a.AddRange(complex ? ["-filter_complex", vf, "-map", overlayTail] : ["-map", "0:V:0", "-vf", vf]);
        a.AddRange(["-frames:v", "1", "-f", "image2", "-c:v", "png", pngPath]);
        return a;
    }

    static List<string> InputArguments(MediaInfo source, SubtitleBurnJob job)
    {
        var a = new List<string>();
        if (job.TimeRange is { } range)
        {
            // -ss before -i seeks the input, so timestamps restart near zero; the filters add the
            // start back so subtitle timing still matches the source.
            a.AddRange(["-ss", Seconds(range.Start)]);
            if (range.Duration > 0) a.AddRange(["-t", Seconds(range.Duration)]);
        }
        a.AddRange(["-i", source.Path]);
        if (job.Watermark is { IsImage: true } mark) a.AddRange(["-i", mark.ImagePath!]);
        return a;
    }

    (string VideoFilter, string OverlayTail) VideoFilters(
        MediaInfo source,
        SubtitleBurnJob job,
        string assPath,
        string? watermarkAssPath)
    {
        var prefix = new List<string>();
        double rangeStart = job.TimeRange is { Start: > 0 } r ? r.Start : 0;
        // Shifting PTS by the range start lets the subtitle filter draw cues at their original
        // times; the matching reset runs after the subtitles.
        if (rangeStart > 0) prefix.Add($"setpts=PTS+{Seconds(rangeStart)}/TB");
        if (Scales) prefix.Add(ConvertArguments.ScaleFilter(OutputHeight));
        var rotate = BurnRotation.Filter(job.Rotation);
        if (rotate is not null) prefix.Add(rotate);
        // Subtitles are drawn after scaling and rotation, so they are rasterised at the final
        // frame size and upright.
        prefix.Add(SubtitleRasterizer.Filter(assPath, job.FontsDir));
        if (watermarkAssPath is not null) prefix.Add(SubtitleRasterizer.Filter(watermarkAssPath, job.FontsDir));
        string? timestamps = rangeStart > 0 ? "setpts=PTS-STARTPTS" : null;

        if (job.Watermark is not { IsImage: true } image)
        {
            // The reset to zero must come last, after every filter that depends on the shifted
            // times.
            if (timestamps is not null) prefix.Add(timestamps);
            return (string.Join(',', prefix),
                "");
        }
        // Image watermark: the scaled, rotated and subtitled chain becomes the base, the image is
        // overlaid onto it, and the timestamp reset runs after the overlay. Positions use the
        // rotated frame size.
        var (frameW, frameH) = FrameSize(source, job);
        string watermark = image.ImageFilter(frameW);
        string overlay = $"overlay={image.OverlayPosition(frameW, frameH)}"
                       + ((timestamps is not null ? "," + timestamps : "") + "[v]");
        return (
            $"[0:V:0]{string.Join(',', prefix)}[base];[1:v]{watermark}[wm];[base][wm]{overlay}",
            "[v]");
    }

    List<string> RateArguments(string encoder, BurnEncoding e)
    {
        if (e.RateControl == BurnRateControl.Quality)
            return [.. BurnEncoders.QualityArguments(encoder, e.Crf, e.Preset)];
        // Maxrate is 1.5x and bufsize 2x the target, e.g. 2000k gives 3000k and 4000k.
        return ["-b:v", $"{VideoKbps}k", "-maxrate", $"{VideoKbps * 3 / 2}k", "-bufsize", $"{VideoKbps * 2}k",
            .. BurnEncoders.BitrateExtraArguments(encoder, e.Preset)];
    }

    static string Seconds(double s) => s.ToString("0.###", CultureInfo.InvariantCulture);

    /// Null when the finished file meets the plan; `output` is the probed result.
    public string? Validate(MediaInfo source, MediaInfo output, int rotation = 0)
    {
        // Checks run in a fixed order; the first failure is the message returned.
        if (!output.HasVideo) return Loc.L("输出里没有视频流");
        // A rotation that swaps axes puts the target height in the output width.
        if (BurnRotation.SwapsAxes(rotation))
        {
            if (output.Width != OutputHeight)
                return Loc.Lf("输出宽度 {0} 与旋转后的目标 {1} 不符", output.Width, OutputHeight);
        }
        else if (output.Height != OutputHeight)
            return Loc.Lf("输出高度 {0} 与目标 {1} 不符", output.Height, OutputHeight);
        // Missing audio counts only when the source had audio.
        if (source.HasAudio && !output.HasAudio) return Loc.L("输出里缺少音频流");
        return null;
    }
}
