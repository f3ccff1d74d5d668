namespace Galvilia.Core.Convert;

/// <summary>What a conversion does. Persisted by name.</summary>
public enum ConvertMode
{
    Reencode,
    Remux,
    AudioOnly,
}

/// <summary>How a re-encode picks its video bitrate. Persisted by name.</summary>
public enum ReencodeTargetMode
{
    /// <summary>A percentage of the source size (<see cref="ConvertPreset.RatioPercent"/>).</summary>
    Ratio,
    /// <summary>A size cap in MB (<see cref="ConvertPreset.CapMB"/>).</summary>
    CapMB,
    /// <summary>A fixed video bitrate (<see cref="ConvertPreset.ManualKbps"/>).</summary>
    ManualKbps,
}

/// <summary>The audio-only output format, in <see cref="AudioExtract.DisplayOrder"/>. Persisted by name.</summary>
public enum AudioExportFormat
{
    /// <summary>Copies the source codec unchanged.</summary>
    Passthrough,
    Mp3,
    /// <summary>AAC in an .m4a file.</summary>
    Aac,
    Wav,
    Flac,
    Alac,
}

/// <summary>Which audio track an audio-only export takes. Persisted by name.</summary>
public enum AudioPick
{
    /// <summary>The track the file marks as default.</summary>
    Default,
    /// <summary>The Nth audio track (<see cref="ConvertPreset.AudioOrdinal"/>).</summary>
    Ordinal,
    /// <summary>One absolute stream index (<see cref="ConvertPreset.AudioStreamIndex"/>).</summary>
    Explicit,
}

/// <summary>Which audio tracks a remux keeps. Persisted by name.</summary>
public enum RemuxAudioPolicy
{
    All,
    DefaultOnly,
    None,
    /// <summary>All except <see cref="ConvertPreset.RemuxExcludedAudio"/>.</summary>
    Custom,
}

/// <summary>What happens after the queue finishes; persisted through <see cref="CompletionActions.Key"/>.</summary>
public enum CompletionAction
{
    None,
    RevealInExplorer,
    PlayFirst,
}

/// <summary>Why a conversion failed; None on success.</summary>
public enum ConvertErrorKind
{
    None,
    Unknown,
    InvalidRequest,
    NoStreams,
    ContainerIncompatible,
    NoUsableEncoder,
    EncoderUnavailable,
    AccessDenied,
    DiskFull,
    SourceMissing,
    SourceUnreadable,
    OutputValidationFailed,
}

/// <summary>How a conversion ended.</summary>
public enum ConvertStatus
{
    Succeeded,
    Failed,
    Cancelled,
}
