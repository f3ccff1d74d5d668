/*
 * Immutable burn-in job: ASS subtitle text with its fonts folder, output container, optional
 * height cap and bitrate choices, plus init-only extras such as audio track, time range, rotation
 * and watermark.
 */
namespace Galvilia.Core.Subtitles;

/// <summary>烧录作业（不可变）。</summary>
public sealed record SubtitleBurnJob(string AssText, string FontsDir, string Container,
    int? MaxHeight, BitrateMode VideoBitrateMode, int VideoCustomKbps,
    BitrateMode AudioBitrateMode, int AudioCustomKbps, bool FastStart, int CueCount,
    string StyleSummary)
{
    /// <summary>音轨下标（null 不指定）。</summary>
    public int? AudioStreamIndex { get; init; }
    /// <summary>
    /// Defaults to BurnEncoding.Legacy when not set.
    /// </summary>
    public BurnEncoding Encoding { get; init; } = BurnEncoding.Legacy;
    /// <summary>烧录时段。</summary>
    public BurnTimeRange TimeRange { get; init; }
    public int Rotation { get; init; }
    public BurnWatermark Watermark { get; init; }
    public string? WatermarkAssText { get; init; }
}
