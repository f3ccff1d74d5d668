namespace Galvilia.Core.BreezeWhisper;

/// Result of an adapter operation.
public sealed record CapabilityResult(
    CapabilityOutcome Outcome,
    BreezeWhisperContract.Capability? Capability = null,
    BreezeWhisperInstall? Install = null,
    string? Detail = null);

/// <summary>How a capability check ended.</summary>
public enum CapabilityOutcome
{
    Ok,
    NotInstalled,
    Outdated,
    Unreachable,
}

/// Progress frame of an in-flight transcription round: a phase name and an
/// optional 0.0–1.0 fraction.
public sealed record TranscribeProgress(string Phase, double? Fraction = null);
