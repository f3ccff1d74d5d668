using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Subtitles;

/// Soft muxing copies the source's primary video and every audio track untouched and appends the
/// subtitle file as one more subtitle track, never burned in. No language, default or forced
/// flags are written.
///
/// Pure and static by design: no process execution, probing or file enumeration, so tests pin
/// argument arrays and compatibility decisions with no media.
public sealed record SubtitleMuxPlan(
    string Container,
    string SubtitleCodec,
    IReadOnlyList<StreamInfo> CopiedStreams,
    string? BlockedReason,
    string? PlaybackNote)
{
    /// Text subtitles become mov_text in MP4/MOV; MKV takes the SRT payload as `copy` without mutating it.
    public static string SubtitleCodecFor(string container)
        => container.Equals("mkv", StringComparison.OrdinalIgnoreCase) ? "copy" : "mov_text";

    /// Plans the soft mux for one source/container pair. `BlockedReason` names the first video/audio
    /// codec an MP4 or MOV cannot carry; null means the copy is expected to be accepted.
    public static SubtitleMuxPlan Create(MediaInfo source, string container)
    {
        // Lowercasing once makes every later container comparison, the codec choice and the stored
        // Container case-insensitive.
        container = container.ToLowerInvariant();
        StreamInfo? video = source.PrimaryVideo;
        List<StreamInfo> audio = source.AudioStreams.ToList();
        var copied = new List<StreamInfo>();
        // Only the primary video is copied; further video streams and any non-audio streams are
        // left out.
        if (video is not null) copied.Add(video);
        copied.AddRange(audio);

        string? reason = RemuxCompatibility.IncompatibilityReason(video?.CodecName, audio.Select(a => a.CodecName), container);
        // Compatibility is reported first; an empty-stream message is used only when no
        // incompatibility was found.
        if (reason is null && copied.Count == 0) reason = Loc.L("这个文件没有可以封装的音视频流。");
        return new SubtitleMuxPlan(
            container,
            SubtitleCodecFor(container),
            copied,
            reason,
            reason is null ? RemuxCompatibility.PlaybackNote(video?.CodecName, audio.Select(a => a.CodecName), container) : null);
    }

    /// argv for the soft mux: copy the planned streams and add the SRT as the last stream;
    /// MP4-family outputs convert it to mov_text, MKV copies it.
    public List<string> Arguments(MediaInfo source, SubtitleMuxJob job, string srtPath, string outputPath)
    {
        var a = new List<string>
        {
            "-hide_banner", "-y",
            "-i", source.Path,
            "-i",
            srtPath,
            // Machine-readable progress stream, as in the other ffmpeg jobs.
            "-progress", "pipe:1", "-nostats"
        };
        // Each stream is mapped by its source index in CopiedStreams order, which Validate relies
        // on when comparing output positions.
        foreach (StreamInfo s in CopiedStreams)
            a.AddRange(["-map", $"0:{s.Index}"]);
        // The subtitle is mapped after the copied streams so it lands as the last output stream.
        a.AddRange(["-map", "1:0", "-c:v", "copy", "-c:a", "copy", "-c:s", SubtitleCodec]);
        if (RemuxCompatibility.NeedsHvc1Tag(Container))
            a.AddRange(ConvertArguments.Hvc1TagArguments(CopiedStreams));
        a.AddRange(FastStart.Arguments(Container, job.FastStart));
        a.AddRange(["-f", ConvertArguments.MuxerFor(Container), outputPath]);
        return a;
    }

    /// Null when the finished file has every copied stream plus the subtitle, last, with its
    /// acceptable ffmpeg codec — count first, then kind, then codec name. Message text is for logs/UI.
    public string? Validate(MediaInfo output)
    {
        int expected = CopiedStreams.Count + 1;
        // A count mismatch is returned before any per-stream check, so the indexed comparisons
        // below never run past the output list.
        if (output.Streams.Count != expected)
            return Loc.Lf("输出有 {0} 条流，应为 {1} 条", output.Streams.Count, expected);
        for (int i = 0; i < CopiedStreams.Count; i++)
        {
            StreamInfo want = CopiedStreams[i], got = output.Streams[i];
            if (got.CodecType != want.CodecType || got.CodecName != want.CodecName)
                return Loc.Lf("输出第 {0} 条流是 {1}/{2}，应为源的 {3}/{4}",
                    i + 1, got.CodecType, got.CodecName, want.CodecType, want.CodecName);
            // The hvc1 check applies only to containers that need the tag.
            if (want.CodecType == "video" && want.CodecName == "hevc" && RemuxCompatibility.NeedsHvc1Tag(Container)
                && got.CodecTag != "hvc1")
                return Loc.Lf("HEVC 视频的标签是 {0}，应为 hvc1", got.CodecTag ?? Loc.L("(空)"));
        }
        // The count check guarantees at least one stream here, so the last index is the subtitle
        // slot.
        StreamInfo subtitle = output.Streams[^1];
        if (subtitle.CodecType != "subtitle" || !string.Equals(subtitle.CodecName, ExpectedSubtitleCodecName, StringComparison.OrdinalIgnoreCase))
            return Loc.Lf("输出最后一条流是 {0}/{1}，应为 subtitle/{2}", subtitle.CodecType, subtitle.CodecName, ExpectedSubtitleCodecName);
        return null;
    }

    public bool IsCompatible => BlockedReason is null;

    /// <summary>
    /// With copy, the SRT payload probes as subrip, so that name is what the finished file is
    /// checked against.
    /// </summary>
    public string ExpectedSubtitleCodecName => SubtitleCodec == "copy" ? "subrip" : SubtitleCodec;
}
