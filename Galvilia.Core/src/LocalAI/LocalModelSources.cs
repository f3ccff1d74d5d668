namespace Galvilia.Core.LocalAI;

/// <summary>
/// The two download sources of the local models: Hugging Face and its mirror hf-mirror.com, which
/// keeps the same repos under the same paths. The downloader probes both and takes the faster.
/// </summary>
public static class LocalModelSources
{
    public static IReadOnlyList<LocalModelSource> All { get; } = [LocalModelSource.HuggingFace, LocalModelSource.HfMirror];

    /// <summary>
    /// Null in the product. When set (tests), every source is served from this address instead,
    /// each under its own folder: {BaseAddress}{source}/{repo}/resolve/main/{path}.
    /// </summary>
    public static Uri? BaseAddress { get; set; }

    public static Uri Url(LocalModelSource source, LocalModelRepo repo, string remotePath) =>
        new(Root(source), $"{RepoId(repo)}/resolve/main/{remotePath.TrimStart('/')}");

    public static string DisplayName(LocalModelSource source) => source switch
    {
        LocalModelSource.HfMirror => "hf-mirror.com",
        _ => "Hugging Face",
    };

    private static Uri Root(LocalModelSource source) => BaseAddress is { } test
        ? new Uri(test, source.ToString().ToLowerInvariant() + "/")
        : new Uri(source == LocalModelSource.HfMirror ? "https://hf-mirror.com/" : "https://huggingface.co/");

    /// <summary>The repo's id, the same on both sources.</summary>
    private static string RepoId(LocalModelRepo repo) => repo switch
    {
        LocalModelRepo.HyMT2 => "tencent/HY-MT2-1.8B-GGUF",
        LocalModelRepo.WhisperCpp => "ggerganov/whisper.cpp",
        LocalModelRepo.SenseVoice => "csukuangfj/sherpa-onnx-sense-voice-zh-en-ja-ko-yue-2024-07-17",
        LocalModelRepo.Qwen3Asr => "cstr/qwen3-asr-1.7b-GGUF",
        LocalModelRepo.Qwen3ForcedAligner => "cstr/qwen3-forced-aligner-0.6b-GGUF",
        _ => throw new ArgumentOutOfRangeException(nameof(repo), repo, null),
    };
}
