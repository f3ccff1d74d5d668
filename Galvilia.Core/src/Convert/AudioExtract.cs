/*
 * Picks one audio stream from probed media and plans its extraction, then turns presets and plans
 * into ffmpeg argument lists. Plan runs PickTrack, then takes the extension either from the chosen
 * export format or, for passthrough, from the source codec, and stores a user-facing reason
 * whenever extraction cannot go ahead. Build handles re-encoding and audio-only jobs; in
 * audio-only mode it calls Plan and CodecArguments. BuildRemux stream-copies the streams listed in
 * a RemuxPlan and can apply a trim. Both builders put progress output on stdout and end with an
 * explicit muxer taken from MuxerFor, which throws for unknown extensions.
 */
using Galvilia.Core.Encoders;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Convert;

/// <summary>
/// 纯音频提取：从媒体源里挑一条音轨、拷贝/转码出来。
/// </summary>
public static class AudioExtract
{
    /// <summary>按序号选音轨时允许的最大序号。</summary>
    public const int MaxOrdinal = 16;

    /// <summary>按导出格式给出的扩展名；原样提取等其它格式返回 null。</summary>
    public static string? FormatExtension(AudioExportFormat format) => format switch
    {
        AudioExportFormat.Mp3 => "mp3",
        // AAC 装 M4A
        AudioExportFormat.Aac => "m4a",
        AudioExportFormat.Wav => "wav",
        AudioExportFormat.Flac => "flac",
        // ALAC 同样装 M4A
        AudioExportFormat.Alac => "m4a",
        _ => null,
    };

    /// <summary>
    /// 拷贝模式下，源编码格式能装进哪种音频容器。
    /// <para>只返回音频专用容器；其它编码格式返回 null。</para>
    /// </summary>
    public static string? PassthroughExtension(string codec) => codec.ToLowerInvariant() switch
    {
        "aac" => "m4a",
        "alac" => "m4a",
        "mp3" => "mp3",
        "flac" => "flac",
        _ => null,
    };

    /// <summary>按「选哪条音轨」把 <see cref="MediaInfo.AudioStreams"/> 里的一条挑出来。</summary>
    public static StreamInfo? PickTrack(MediaInfo info, AudioPick pick, int ordinal, int? streamIndex)
    {
        // Materialized so Ordinal can index it; the ordinal is 1-based, so with 3 tracks ordinal 2
        // gives tracks[1], while 0 or 4 gives null.
        var tracks = info.AudioStreams.ToList();
        // The wildcard arm covers Explicit and any other pick value, and it matches only on the
        // probed stream Index, not on list position.
        return pick switch
        {
            AudioPick.Default =>
                // 没标默认的文件退回第一条。
                tracks.FirstOrDefault(t => t.IsDefault) ?? tracks.FirstOrDefault(),
            AudioPick.Ordinal =>
                ordinal >= 1 && ordinal <= tracks.Count ? tracks[ordinal - 1] : null,
            _ =>
                // 显式模式只信流索引，没有索引时保持为空。
                streamIndex is { } si ? tracks.FirstOrDefault(t => t.Index == si) : null,
        };
    }

    /// <summary>从探测结果里规划一次音频提取。</summary>
    public static AudioExtractPlan Plan(MediaInfo info, ConvertPreset preset)
        => Plan(info, preset.AudioPick, preset.AudioOrdinal, preset.AudioStreamIndex, preset.AudioFormat);

    public static AudioExtractPlan Plan(
        MediaInfo info, AudioPick pick, int ordinal, int? streamIndex, AudioExportFormat format)
    {
        // The count is used only to choose the failure message below.
        var count = info.AudioStreams.Count();
        var track = PickTrack(info, pick, ordinal, streamIndex);
        if (track is null)
        {
            // Ordinal with 2 tracks and ordinal 3 reports both numbers; Explicit with tracks
            // reports a missing stream; every other case, including Default, is reached only when
            // there are no tracks at all.
            var why = pick switch
            {
                AudioPick.Ordinal when count > 0 =>
                    Loc.Lf("只有 {0} 条音轨，没有第 {1} 条", count, ordinal),
                AudioPick.Explicit when count > 0 =>
                    Loc.L("指定的那条音轨在这个文件里不存在"),
                _ => Loc.L("这个文件没有音轨"),
            };
            // With no track there is no extension either, and the non-null reason makes
            // IsEnqueueable false.
            return new AudioExtractPlan(null, null, why);
        }

        // For passthrough the source codec decides the container, so "AAC" becomes m4a and opus
        // gives null; every other format maps to a fixed extension.
        var extension = format == AudioExportFormat.Passthrough
            ? PassthroughExtension(track.CodecName)
            : FormatExtension(format);
        // An unsupported codec keeps the track but blocks the plan, so callers can still show
        // which track was picked.
        return extension is null
            ? new AudioExtractPlan(track, null,
                Loc.Lf("{0} 不支持原样提取", RemuxCompatibility.CodecDisplay(track.CodecName)))
            : new AudioExtractPlan(track, extension, null);
    }

    /// <summary>按导出格式给出的 ffmpeg 音频编码参数。</summary>
    public static IReadOnlyList<string> CodecArguments(AudioExportFormat format, int bitrateKbps) => format switch
    {
        AudioExportFormat.Passthrough => ["-c:a", "copy"],
        AudioExportFormat.Mp3 => ["-c:a", "libmp3lame", "-b:a", $"{bitrateKbps}k"],
        AudioExportFormat.Aac => ["-c:a", "aac", "-b:a", $"{bitrateKbps}k"],
        AudioExportFormat.Wav => ["-c:a", "pcm_s16le"],
        AudioExportFormat.Flac => ["-c:a", "flac"],
        _ => ["-c:a", "alac"],
    };

    /// <summary>输出文件预期的编码格式。</summary>
    public static string ExpectedCodec(AudioExportFormat format, StreamInfo track) => format switch
    {
        AudioExportFormat.Passthrough => track.CodecName,
        AudioExportFormat.Mp3 => "mp3",
        AudioExportFormat.Aac => "aac",
        AudioExportFormat.Wav => "pcm_s16le",
        AudioExportFormat.Flac => "flac",
        _ => "alac",
    };

    /// <summary>UI 用的可读名称。</summary>
    public static string DisplayName(AudioExportFormat format) => format switch
    {
        AudioExportFormat.Passthrough => Loc.L("原样提取"),
        AudioExportFormat.Mp3 => "MP3",
        AudioExportFormat.Aac => Loc.L("M4A（AAC）"),
        AudioExportFormat.Wav => Loc.L("WAV（PCM 16-bit）"),
        AudioExportFormat.Flac => "FLAC",
        _ => Loc.L("ALAC（M4A）"),
    };

    /// <summary>格式下拉框的枚举顺序。</summary>
    public static IReadOnlyList<AudioExportFormat> DisplayOrder { get; } =
        [
            AudioExportFormat.Passthrough, AudioExportFormat.Mp3, AudioExportFormat.Aac,
            AudioExportFormat.Wav, AudioExportFormat.Flac, AudioExportFormat.Alac,
        ];
}

/// <summary>
/// Each builder returns a fresh list; the caller passes it to ffmpeg as its arguments.
/// </summary>
public static class ConvertArguments
{
    /// <summary>Kvazaar 编码前把宽高裁到 8 的倍数。</summary>
    public const string KvazaarCropFilter = "crop=trunc(iw/8)*8:trunc(ih/8)*8";

    /// <summary>由输出扩展名得出显式的 <c>-f</c> 封装器。</summary>
    public static string MuxerFor(string extension) => extension.ToLowerInvariant() switch
    {
        "mp4" or "m4v" => "mp4",
        "m4a" => "ipod",
        "mov" => "mov",
        "mkv" => "matroska",
        "mp3" => "mp3",
        "wav" => "wav",
        "flac" => "flac",
        _ => throw new ArgumentException(Loc.Lf("不支持的输出扩展名：{0}", extension)),
    };

    /// <summary>
    /// A width of -2 keeps the aspect ratio and rounds the width to an even number, so 720 gives
    /// "scale=-2:720".
    /// </summary>
    public static string ScaleFilter(int targetHeight) => $"scale=-2:{targetHeight}";

    /// <summary>重编码时的视频滤镜链：可选缩放，Kvazaar 再追加裁剪；都没有时返回 null。</summary>
    private static string? VideoFilter(ConvertPreset preset, string encoder)
    {
        // Scaling comes before cropping, so the crop works on the scaled size; a height of 1080
        // with libkvazaar gives "scale=-2:1080,crop=...".
        var filters = new List<string>();
        if (preset.TargetHeight is { } h) filters.Add(ScaleFilter(h));
        if (encoder == "libkvazaar") filters.Add(KvazaarCropFilter);
        return filters.Count > 0 ? string.Join(',', filters) : null;
    }

    /// <summary>第一条标记为默认的音轨；没有就退回第一条。</summary>
    public static int? DefaultAudioIndex(MediaInfo info)
        => (info.AudioStreams.FirstOrDefault(s => s.IsDefault) ?? info.AudioStreams.FirstOrDefault())?.Index;

    /// <summary>
    /// The mode must not be Remux. AudioOnly throws unless the audio plan has a track and no
    /// blocked reason.
    /// </summary>
    public static List<string> Build(ConvertPreset preset, MediaInfo source, string encoder, int videoKbps, string outputPath)
    {
        // -y overwrites the output; -progress pipe:1 writes key=value progress to stdout, and
        // -nostats removes the periodic stats line.
        var args = new List<string>
        {
            "-hide_banner", "-y",
            "-i", source.Path,
            "-progress", "pipe:1", "-nostats",
        };

        // The extension is worked out once here and used later for fast-start and for the -f
        // muxer.
        var ext = preset.OutputExtensionFor(source);

        // 无损模式不进这里（BuildRemux），这里只管逐帧重编码和音频提取。
        if (preset.Mode == ConvertMode.Remux)
            throw new InvalidOperationException(Loc.L("无损直通请用 BuildRemux"));

        if (preset.Mode == ConvertMode.AudioOnly)
        {
            // 显式映射到选定那条，再丢弃视频流。
            var plan = AudioExtract.Plan(source, preset);
            // The first check covers a missing track; the second covers a track that was found but
            // blocked, such as passthrough of a codec with no audio container.
            if (plan.Track is not { } track)
                throw new InvalidOperationException(plan.BlockedReason ?? Loc.L("没有音轨"));
            if (!plan.IsEnqueueable)
                throw new InvalidOperationException(plan.BlockedReason!);
            // Maps by the source's absolute stream index, and -vn drops all video.
            args.AddRange(["-map", $"0:{track.Index}", "-vn"]);
            args.AddRange(AudioExtract.CodecArguments(preset.AudioFormat, preset.AudioBitrateKbps));
        }
        else
        {
            // 可选流：缺少某类流的源文件不该因此直接失败。
            args.AddRange(["-map", "0:V:0?", "-map", "0:a?"]);

            // maxrate is 1.5× and bufsize 2× the target using integer math, so 4000 kbps gives
            // 6000k and 8000k, and 1001 gives 1501k.
            args.AddRange(["-c:v", encoder, "-b:v", $"{videoKbps}k",
                           "-maxrate", $"{videoKbps * 3 / 2}k", "-bufsize", $"{videoKbps * 2}k",
                           "-pix_fmt", "yuv420p"]);

            var vf = VideoFilter(preset, encoder);
            if (vf is not null) args.AddRange(["-vf", vf]);

            if (preset.VideoCodec == VideoCodec.Hevc)
                args.AddRange(["-tag:v", "hvc1"]);

            // Audio always uses AAC at the estimator's fixed rate, so real output matches the size
            // estimate.
            args.AddRange(["-c:a", "aac", "-b:a", $"{CompressionEstimator.AudioBitrateKbps}k"]);

            // fast_start 搬 moov 原子，只对 MP4/MOV 有意义（与 Remux 同一道参数）
            args.AddRange(FastStart.Arguments(ext, preset.FastStart));
        }

        // Uses an explicit -f instead of letting ffmpeg guess from the path; for example, m4a uses
        // the ipod muxer.
        args.AddRange(["-f", MuxerFor(ext), outputPath]);
        return args;
    }

    public static List<string> BuildRemux(RemuxPlan plan, MediaInfo source, string outputPath, TrimRange? trim = null, bool fastStart = true)
    {
        // 剪切参数分输入侧与输出侧两组：输入侧紧贴 -i 之前，输出侧放在 -c copy 之后。
        var (trimInputOptions, trimOutputOptions) = KeyframeProbe.TrimArguments(trim);

        // Trim input options have to come before -i so ffmpeg applies them to the input rather
        // than the output.
        var args = new List<string> { "-hide_banner", "-y" };
        args.AddRange(trimInputOptions);
        args.AddRange(["-i", source.Path, "-progress", "pipe:1", "-nostats"]);

        // 按计划给出的顺序逐条映射。
        foreach (var si in plan.StreamIndices)
            args.AddRange(["-map", $"0:{si}"]);

        // One -c copy covers every mapped stream, so nothing is re-encoded.
        args.AddRange(["-c", "copy"]);

        args.AddRange(trimOutputOptions);

        // hevc 进 mp4 家族时补 hvc1 tag，以输出容器为判据。
        if (RemuxCompatibility.NeedsHvc1Tag(plan.Container))
            args.AddRange(Hvc1TagArguments(plan.OutputStreams));

        // moov 重排，只对 MP4 家族有效，其余容器不加此参数。
        args.AddRange(FastStart.Arguments(plan.Container, fastStart));

        // -f 由输出容器派生。
        args.AddRange(["-f", MuxerFor(plan.Container), outputPath]);
        return args;
    }

    /// <summary>
    /// 按<b>输出侧</b>位置给每条 hevc 视频流补 <c>-tag:N hvc1</c>。
    /// </summary>
    public static List<string> Hvc1TagArguments(IReadOnlyList<StreamInfo> outputStreams)
    {
        // The index counts positions in the output stream list; outputs [audio, hevc video] give
        // "-tag:1 hvc1".
        var args = new List<string>();
        // 按输出流列表顺序编号——不是源索引。
        for (var i = 0; i < outputStreams.Count; i++)
            if (outputStreams[i].CodecType == "video" && outputStreams[i].CodecName == "hevc")
                args.AddRange([$"-tag:{i}", "hvc1"]);
        return args;
    }
}
