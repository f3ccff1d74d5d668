using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Presentation;

/// <summary>
/// One place that turns a ffprobe <see cref="MediaInfo"/> into human-readable text, so different
/// pages phrase the same media the same way. Pure, no Avalonia.
/// </summary>
public static class MediaInfoText
{
    /// <summary>
    /// One-liner for list rows / info strips: container · codecs · resolution ·
    /// duration · size. Empty/absent fields are skipped; sizes/durations are human-readable.
    /// </summary>
    public static string Simple(MediaInfo m)
    {
        var parts = new List<string> { ContainerLabel(m.FormatName, m.Path) };
        // Only the first audio track's codec is shown; missing codec names are dropped before
        // display mapping.
        var codecs = new[] { m.PrimaryVideo?.CodecName, m.AudioStreams.FirstOrDefault()?.CodecName }
            .Where(c => !string.IsNullOrEmpty(c)).Select(RemuxCompatibility.CodecDisplay).ToList();
        parts.Add(codecs.Count == 0 ? Loc.L("未知编码") : string.Join(" + ", codecs));
        var v = m.PrimaryVideo;
        if (v != null && v.Width > 0) parts.Add($"{v.Width}×{v.Height}");
        parts.Add(Format.Duration(m.DurationSeconds));
        parts.Add(Format.FileSize(m.FileSize));
        // A single audio track is already covered by the codec list, so the count appears only
        // from two tracks.
        int audio = m.AudioStreams.Count();
        if (audio > 1) parts.Add(Loc.Lf("{0} 条音轨", audio));
        int subs = m.Streams.Count(s => s.CodecType == "subtitle");
        if (subs > 0) parts.Add(Loc.Lf("{0} 条字幕轨", subs));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Key/value rows: <b>video</b> (container · codec · resolution · fps · bitrate), <b>audio</b>
    /// (per-track codec · channels · rate · bitrate · language · default), total bitrate, duration,
    /// size. Used by the trim page's "当前文件信息".
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> Detailed(MediaInfo m)
    {
        var rows = new List<(string, string)>();
        rows.Add((Loc.L("封装"), ContainerLabel(m.FormatName, m.Path)));

        var v = m.PrimaryVideo;
        if (v != null)
        {
            rows.Add((Loc.L("视频编码"), RemuxCompatibility.CodecDisplay(v.CodecName)));
            rows.Add((Loc.L("分辨率"), v.Width > 0 ? $"{v.Width}×{v.Height}" : Loc.L("未知")));
            rows.Add((Loc.L("帧率"), v.FrameRate > 0 ? FrameRate(v.FrameRate) : Loc.L("未知")));
            rows.Add((Loc.L("视频码率"), v.BitRate > 0 ? Bitrate(v.BitRate) : Loc.L("未知")));
        }
        else
        {
            rows.Add((Loc.L("视频"), Loc.L("无（纯音频）")));
        }

        // Total bitrate is omitted when unknown, unlike the per-video rows which print an unknown
        // marker.
        if (m.BitRate > 0) rows.Add((Loc.L("总码率"), Bitrate(m.BitRate)));
        rows.Add((Loc.L("时长"), Format.Duration(m.DurationSeconds)));
        rows.Add((Loc.L("体积"), Format.FileSize(m.FileSize)));

        // Tracks are numbered from 1; the counter doubles as the check for having no audio at all.
        int a = 0;
        foreach (var audio in m.AudioStreams)
            rows.Add((Loc.Lf("音轨 {0}", ++a), AudioLine(audio)));
        if (a == 0) rows.Add((Loc.L("音轨"), Loc.L("无")));

        int subs = m.Streams.Count(s => s.CodecType == "subtitle");
        if (subs > 0) rows.Add((Loc.L("字幕轨"), Loc.Lf("{0} 条", subs)));

        return rows;
    }

    public static string AudioLine(StreamInfo a)
    {
        var bits = new List<string> { RemuxCompatibility.CodecDisplay(a.CodecName) };
        if (a.Channels > 0) bits.Add(Loc.Lf("{0} 声道", a.Channels));
        // Hz to kHz with at most one decimal, e.g. 44100 → "44.1 kHz", 48000 → "48 kHz".
        if (a.SampleRate > 0) bits.Add((a.SampleRate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " kHz");
        if (a.BitRate > 0) bits.Add(Bitrate(a.BitRate));
        // "und" is the undetermined language tag, so it adds nothing to the line.
        if (!string.IsNullOrEmpty(a.Language) && a.Language != "und") bits.Add(a.Language);
        if (a.IsDefault) bits.Add(Loc.L("默认"));
        return string.Join(" · ", bits);
    }

    public static string Bitrate(long bitsPerSecond)
    {
        // Below 1 Mbps the value is whole kbps, e.g. 128000 → "128 kbps"; from 1 Mbps one decimal,
        // e.g. 2500000 → "2.5 Mbps".
        if (bitsPerSecond < 1_000_000) return $"{System.Math.Round(bitsPerSecond / 1000.0):0} kbps";
        return (bitsPerSecond / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + " Mbps";
    }

    public static string FrameRate(double fps) => fps.ToString("0.##", CultureInfo.InvariantCulture) + " fps";

    // ffprobe's format_name is the DEMUXER name, which aliases several extensions: mkv and webm are
    // both "matroska,webm"; ts/m2ts/mts are all "mpegts". Maps an extension to the demuxer name it
    // belongs to, so the extension the user recognises can be shown instead.
    private static readonly Dictionary<string, string> DemuxerAliases =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["mkv"] = "matroska", ["m4v"] = "mp4",
            ["ts"] = "mpegts", ["m2ts"] = "mpegts", ["mts"] = "mpegts",
        };

    public static string ContainerLabel(string formatName, string path)
    {
        // Extension is lowercased without its dot; an empty or dotless path yields an empty
        // extension, which the checks below treat as unknown.
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        var names = (formatName ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // No demuxer name at all: fall back to the extension in upper case, or the unknown label
        // when that is empty too.
        if (names.Length == 0) return ext.Length == 0 ? Loc.L("未知封装") : ext.ToUpperInvariant();
        // A single demuxer name is shown as is, unless the extension is its known alias.
        if (names.Length == 1
            && !(DemuxerAliases.TryGetValue(ext, out string single) && single.Equals(names[0], System.StringComparison.OrdinalIgnoreCase)))
            return names[0].ToUpperInvariant();
        // Several demuxer names but no extension: the first name, e.g. "matroska,webm" shows
        // MATROSKA.
        if (ext.Length == 0) return names[0].ToUpperInvariant();
        // Extension IS one of the demuxer's names → show it.
        if (names.Any(n => n.Equals(ext, System.StringComparison.OrdinalIgnoreCase)))
            return ext.ToUpperInvariant();
        // Demuxer-alias pair (mkv → matroska): show the extension the user knows.
        if (DemuxerAliases.TryGetValue(ext, out string alias)
            && names.Any(n => n.Equals(alias, System.StringComparison.OrdinalIgnoreCase)))
            return ext.ToUpperInvariant();
        // Nothing matched the extension, so the first demuxer name wins, e.g. "mov,mp4,m4a" with a
        // .avi path shows MOV.
        return names[0].ToUpperInvariant();
    }
}
