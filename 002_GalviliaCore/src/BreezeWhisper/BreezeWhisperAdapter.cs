namespace Galvilia.Core.BreezeWhisper;

/// Result of an adapter operation.
public sealed record CapabilityResult(
    CapabilityOutcome Outcome,
    BreezeWhisperContract.Capability Capability,
    BreezeWhisperInstall Install,
    string? Detail = null);

/// Progress frame of an in-flight transcription round: a phase name and an
/// optional 0.0–1.0 fraction.
public sealed record TranscribeProgress(string Phase, double? Fraction);
