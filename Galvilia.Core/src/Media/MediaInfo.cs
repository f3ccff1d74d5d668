namespace Galvilia.Core.Media;

/// Everything Galvilia needs to know about an input before doing anything with it.
public sealed record MediaInfo(
    string Path,
    long FileSize,
    double DurationSeconds,
    string FormatName,
    long BitRate,
    IReadOnlyList<StreamInfo> Streams)
{
    /// The video the file is "about": the first one that is not an attached picture.
    public StreamInfo? PrimaryVideo => Streams.FirstOrDefault(s =>
        s.CodecType == "video" && !s.IsAttachedPic);

    /// <summary>
    /// Every audio stream, in probe order. Nothing here picks a default one.
    /// </summary>
    public IEnumerable<StreamInfo> AudioStreams => Streams.Where(s => s.CodecType == "audio");

    /// <summary>
    /// A file whose only video is an attached cover picture counts as having no video.
    /// </summary>
    public bool HasVideo => PrimaryVideo != null;
    public bool HasAudio => AudioStreams.Any();

    /// <summary>
    /// Width and Height are 0 without a primary video, so check HasVideo before dividing by them.
    /// </summary>
    public int Width => PrimaryVideo?.Width ?? 0;
    public int Height => PrimaryVideo?.Height ?? 0;

    /// Where the container says the movie begins, usually 0 but not always.
    public double StartTime { get; init; }
}
