using System.Linq;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// Codec support for stream-copy remux: whether the source's codecs can be written
/// into a target container without re-encoding, and which subtitles can be copied.
/// Curated allowlists per container, kept deliberately narrow so a listed codec
/// can't fail `-codec copy` at write time.
/// </summary>
public static class RemuxCompatibility
{
    private static readonly Dictionary<string, HashSet<string>> Video = new()
    {
        ["mp4"] = ["h264", "hevc", "mpeg2video", "mpeg4", "av1", "vp9", "mjpeg", "ffv1"],
        ["mov"] =
        [
            "h264", "hevc", "mpeg2video", "mpeg4", "prores", "mjpeg", "ffv1", "dnxhd",
            "wmv2", "flv1", "msmpeg4v3", "theora", "h263"
        ],
        ["mkv"] =
        [
            "h264", "hevc", "mpeg2video", "mpeg4", "prores", "av1", "vp9", "vp8",
            "mjpeg", "ffv1", "dnxhd", "wmv2", "flv1", "msmpeg4v3", "theora", "h263"
        ]
    };

    private static readonly Dictionary<string, HashSet<string>> Audio = new()
    {
        ["mp4"] =
        [
            "aac", "mp3", "ac3", "eac3", "alac", "flac", "opus", "vorbis", "dts", "mp2",
            "pcm_s16le", "pcm_s24le", "pcm_f32le"
        ],
        ["mov"] =
        [
            "aac", "mp3", "ac3", "eac3", "alac", "vorbis", "dts", "mp2",
            "pcm_s16le", "pcm_s24le", "pcm_f32le", "pcm_u8",
            "wmav2", "amr_nb"
        ],
        ["mkv"] =
        [
            "aac", "mp3", "ac3", "eac3", "alac", "flac", "opus", "vorbis", "dts", "truehd", "mp2",
            "pcm_s16le", "pcm_s24le", "pcm_f32le", "pcm_u8", "wmav2", "amr_nb"
        ]
    };

    private static readonly Dictionary<string, HashSet<string>> Subtitle = new()
    {
        ["mp4"] = ["mov_text"],
        ["mov"] = ["mov_text"],
        ["mkv"] = ["subrip", "ass", "webvtt"]
    };

    /// <summary>Containers the remux target offers for a stream copy.</summary>
    public static IReadOnlyList<string> Containers { get; } = ["mp4", "mov", "mkv"];

    /// <summary><c>hvc1</c> hint: Apple players refuse <c>hev1</c> HEVC in ISOBMFF.</summary>
    public static bool NeedsHvc1Tag(string container) =>
        container is "mp4" or "mov";

    /// <summary><c>+faststart</c> only applies to mp4/mov; ffmpeg errors on mkv.</summary>
    public static bool SupportsFastStart(string container) =>
        FastStart.Supports(container);

    public static string DisplayName(string container) =>
        container.ToUpperInvariant();

    /// <summary>
    /// First reason this container can't take the source's codecs with a stream copy,
    /// or null when it can.
    /// </summary>
    public static string? IncompatibilityReason(
        string? videoCodec,
        IEnumerable<string> audioCodecs,
        string container)
    {
        // An unknown container is reported before codecs are checked, so Audio and Subtitle
        // lookups below can index it directly.
        if (!Video.TryGetValue(container, out var videoAllowed))
        {
            return Loc.Lf("不支持写出 .{0} 封装", container);
        }

        var name = DisplayName(container);
        // A null video codec means there is no video stream to check, so audio-only sources pass
        // this step.
        if (videoCodec is not null && !videoAllowed.Contains(videoCodec))
        {
            // Codecs listed for some other container get the "won't fit this one" wording; codecs
            // no table lists get the "not supported yet" wording.
            return IsKnown(Video, videoCodec)
                ? Loc.Lf("视频编码 {0} 放不进 {1} 封装，需要重新编码，或换一种封装", CodecDisplay(videoCodec), name)
                : Loc.Lf("视频编码 {0} 暂不支持无损放进 {1}，需要重新编码，或换一种封装", CodecDisplay(videoCodec), name);
        }

        foreach (var codec in audioCodecs)
        {
            // Safe to index because Audio carries the same keys as Video; adding a container to
            // Video alone would throw here.
            if (!Audio[container].Contains(codec))
            {
                return IsKnown(Audio, codec)
                    ? Loc.Lf("音频编码 {0} 放不进 {1} 封装，可以换一种封装，或在音轨里去掉这条", CodecDisplay(codec), name)
                    : Loc.Lf("音频编码 {0} 暂不支持无损放进 {1}，可以换一种封装，或在音轨里去掉这条", CodecDisplay(codec), name);
            }
        }

        return null;
    }

    /// <summary>Copyable without a decode/encode of the subtitle itself.</summary>
    public static bool CanCopySubtitle(string codec, string container) =>
        Subtitle.TryGetValue(container, out var set) && set.Contains(codec);

    /// <summary>
    /// Playback compatibility worth telling the user about. Unlike the incompatibility above
    /// (ffmpeg can't write it), these codecs write fine but are known to play unevenly on
    /// these targets, so the right move is a warning, not a hard stop. A container missing
    /// from the macOS tables isn't warned about: the concern there is Apple player support.
    /// </summary>
    public static string? PlaybackNote(
        string? videoCodec,
        IEnumerable<string> audioCodecs,
        string container)
    {
        // Only mp4 and mov are in the macOS tables, so mkv never gets a playback note.
        if (!MacVideo.TryGetValue(container, out var videoSupported))
        {
            return null;
        }

        var caveats = new List<string>();
        if (videoCodec is not null && !videoSupported.Contains(videoCodec))
        {
            caveats.Add(CodecDisplay(videoCodec));
        }

        // Distinct keeps a source with two AAC-like tracks from naming the same codec twice.
        caveats.AddRange(
            audioCodecs
                .Where(c => !MacAudio[container].Contains(c))
                .Distinct()
                .Select(CodecDisplay));
        return caveats.Count == 0
            ? null
            : Loc.Lf("{0} 放进 {1} 后，部分播放器（尤其苹果设备）可能播不了。可以改选 MKV 或重新编码。",
                string.Join(Loc.L("、"), caveats), DisplayName(container));
    }

    private static readonly Dictionary<string, HashSet<string>> MacVideo = new()
    {
        ["mp4"] = ["h264", "hevc", "mpeg2video", "mpeg4", "vp9", "av1"],
        ["mov"] = ["h264", "hevc", "mpeg2video", "mpeg4", "prores"]
    };

    private static readonly Dictionary<string, HashSet<string>> MacAudio = new()
    {
        ["mp4"] =
        [
            "aac", "mp3", "ac3", "eac3", "alac", "flac", "vorbis",
            "pcm_s16le", "pcm_s24le", "pcm_f32le"
        ],
        ["mov"] =
        [
            "aac", "mp3", "ac3", "eac3", "alac", "vorbis",
            "pcm_s16le", "pcm_s24le", "pcm_f32le", "pcm_u8"
        ]
    };

    /// <summary>True when any container's table lists the codec.</summary>
    private static bool IsKnown(Dictionary<string, HashSet<string>> table, string codec) =>
        table.Values.Any(set => set.Contains(codec));

    /// <summary>Codec display names, falling back to upper-cased codec tags.</summary>
    public static string CodecDisplay(string codec)
    {
        // Lookup is case-insensitive; unmatched tags fall back to upper case, so "wmav2" shows as
        // "WMAV2".
        var lower = codec.ToLowerInvariant();
        return lower switch
        {
            "h264" => "H.264",
            "hevc" => "HEVC",
            "av1" => "AV1",
            "vp9" => "VP9",
            "vp8" => "VP8",
            "mpeg4" => "MPEG-4",
            "mpeg2video" => "MPEG-2",
            "prores" => "ProRes",
            "aac" => "AAC",
            "ac3" => "AC-3",
            "eac3" => "E-AC-3",
            "mp3" => "MP3",
            "opus" => "Opus",
            "vorbis" => "Vorbis",
            "flac" => "FLAC",
            "dts" => "DTS",
            "truehd" => "TrueHD",
            "alac" => "ALAC",
            "srt" or "subrip" => "SRT",
            "ass" or "ssa" => "ASS",
            "webvtt" => "WebVTT",
            "mov_text" => Loc.L("内嵌文本"),
            "hdmv_pgs_subtitle" => "PGS",
            "dvd_subtitle" => "VobSub",
            _ when lower.StartsWith("pcm") => "PCM",
            _ => lower.ToUpperInvariant()
        };
    }
}
