using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Batch;

public sealed class BatchItem
{
    /// The file's identity for this batch.
    public required string Key { get; init; }

    public required string Path { get; init; }

    public bool IsExternal { get; init; }

    public string FileName
    {
        get
        {
            return System.IO.Path.GetFileName(Path);
        }
    }

    public double DurationSeconds
    {
        get;
        set;
    }

    public int Width
    {
        get;
        set;
    }

    public int Height
    {
        get;
        set;
    }

    public MediaInfo? Media
    {
        get;
        set;
    }

    public VideoOrientation? Orientation
    {
        get
        {
            // A zero or negative dimension means the size is unknown, so no orientation is
            // claimed.
            if (Width <= 0 || Height <= 0)
            {
                return null;
            }

            // A square frame counts as landscape, since only a strictly taller height makes it
            // portrait.
            return Height > Width ? VideoOrientation.Portrait : VideoOrientation.Landscape;
        }
    }

    /// Orientation with a landscape fallback for computed contexts that need a concrete template.
    public VideoOrientation EffectiveOrientation
    {
        get
        {
            return Orientation ?? VideoOrientation.Landscape;
        }
    }

    public string ResolutionLabel
    {
        get
        {
            // Only Width is tested, so a known width with a zero height still prints as a size.
            return Width <= 0 ? Loc.L("尺寸未知") : Width + "×" + Height;
        }
    }

    public BatchStage Stage
    {
        get;
        set;
    }

    /// Plain-language reason for a Failed / Skipped stage; null otherwise.
    public LocText? FailureMessage
    {
        get;
        set;
    }

    /// <summary>
    /// SiblingSrt and EmbeddedTrack are the chosen input, whereas the Probed pair keeps what was
    /// found, so clearing a choice does not lose the probe result.
    /// </summary>
    public string? SiblingSrt
    {
        get;
        set;
    }

    public StreamInfo? EmbeddedTrack
    {
        get;
        set;
    }

    /// What the probe found beside the file and in its container, kept apart from the chosen input.
    public string? ProbedSiblingSrt
    {
        get;
        set;
    }

    public StreamInfo? ProbedEmbeddedTrack
    {
        get;
        set;
    }

    public LocText? SkipNote
    {
        get;
        set;
    }

    public string? SkipLanguageName
    {
        get;
        set;
    }

    public BatchNote? ContainerNote
    {
        get;
        set;
    }

    public BatchNote? ExportNote
    {
        get;
        set;
    }

    public BatchNote? ConversionNote
    {
        get;
        set;
    }

    public LocText? RecognizedNote
    {
        get;
        set;
    }

    public bool HasSubtitleSource
    {
        get
        {
            // Either chosen input is enough; which one is used is decided elsewhere.
            return SiblingSrt is not null || EmbeddedTrack is not null;
        }
    }

    public bool IsRunning
    {
        get
        {
            // Only Preparing and Burning count as in progress, so SubtitleReady, Prepared, Done
            // and Failed files are idle.
            return Stage is BatchStage.Preparing or BatchStage.Burning;
        }
    }

    /// Whether the track scan found only image (bitmap) subtitle tracks.
    public bool HasOnlyGraphicSubtitles
    {
        get;
        set;
    }

    public bool HasUnreadableSibling
    {
        get;
        set;
    }
}
