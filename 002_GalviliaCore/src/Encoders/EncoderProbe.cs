namespace Galvilia.Core.Encoders;

/// <summary>One encoder for a Settings dropdown - the engine's own name plus the row's label.</summary>
public sealed record EncoderCandidate(string FfmpegName, string DisplayName, bool IsHardware);

/// <summary>The outcome of probing one encoder: whether it works, and if not, a short reason.</summary>
public sealed record EncoderProbeEntry(string FfmpegName, bool Works, string? FailureSummary);
