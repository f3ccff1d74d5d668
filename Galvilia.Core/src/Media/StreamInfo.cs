namespace Galvilia.Core.Media;

/// <summary>One stream of a media file, as reported by ffprobe.</summary>
public sealed record StreamInfo(
    int Index,
    string CodecType,   // "video" | "audio" | "subtitle" | "data" | ...
    string CodecName,
    int Width,
    int Height,
    int Channels,
    string? Language,
    bool IsDefault,
    bool IsAttachedPic,
    string? CodecTag = null,  // ffprobe codec_tag_string: "avc1"/"avc3" on MP4 video, "mp4a" on M4A audio
    double FrameRate = 0,    // 0 = unknown
    long BitRate = 0,        // stream bit_rate, bits/s; 0 = unknown
    int SampleRate = 0)      // sample_rate Hz; 0 = unknown
{
    /// <summary>Whether the stream is marked as forced.</summary>
    public bool IsForced { get; init; }
}
