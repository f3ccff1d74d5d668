using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Convert;

/// <summary>
/// Immutable description of one conversion job. Does NOT contain file bytes — only paths and strings.
/// </summary>
public sealed record ConvertRequest(
    MediaInfo Source,
    ConvertPreset Preset,
    string OutputDirectory)
{
    /// <summary>Optional cut. Null = full-length output.</summary>
    public TrimRange? Trim { get; init; }

    /// <summary>Optional hard-sub burn job. Null = no burn.</summary>
    public SubtitleBurnJob? SubtitleBurn { get; init; }

    /// <summary>Optional soft-sub mux job. Null = no mux.</summary>
    public SubtitleMuxJob? SubtitleMux { get; init; }

    /// <summary>Optional output file name without extension.</summary>
    public string? OutputBaseName { get; set; }

    /// <summary>Optional output file extension.</summary>
    public string? OutputExtension { get; set; }
}
