namespace Galvilia.Core.LocalAI;

/// <summary>
/// Which backend runs local AI and how it uses the GPU. The App hands these on from
/// AppSettingsStore (UseBreezeWhisperBackend, LocalAIGpuMode) at startup and whenever the
/// settings change; Core only reads them.
/// </summary>
public static class LocalAIBackend
{
    /// <summary>True when the BreezeWhisper companion does transcription and Hy-MT2 translation instead of the built-in engines.</summary>
    public static bool UsesBreezeWhisper { get; set; }

    public static LocalAIGpuMode GpuMode { get; set; } = LocalAIGpuMode.Auto;

    /// <summary>Only the CPU runtime: the user chose CPU.</summary>
    public static bool ForceCpu => GpuMode == LocalAIGpuMode.Cpu;
}
