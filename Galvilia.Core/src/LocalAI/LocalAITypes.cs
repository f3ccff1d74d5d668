using System.Collections;

namespace Galvilia.Core.LocalAI;

/// <summary>本地模型。存储与日志用 <see cref="LocalModels.Key"/>，不用枚举数值。</summary>
public enum LocalModelId
{
    WhisperCppLargeV3Turbo,
    WhisperCppLargeV3,
    WhisperCppLargeV2,
    WhisperCppMedium,
    SenseVoice,
    Qwen3Asr,
    HyMT2,
}

/// <summary>模型文件所在的仓库；每个下载源上都有同名的一份。</summary>
public enum LocalModelRepo
{
    HyMT2,
    WhisperCpp,
    SenseVoice,
    Qwen3Asr,
    Qwen3ForcedAligner,
}

/// <summary>模型文件的一个下载源（镜像）；有哪些源、地址在哪，由 LocalModelSources 给出。</summary>
public enum LocalModelSource
{
    HuggingFace,
    HfMirror,
}

/// <summary>
/// One file of a model: its path under the model's folder, exact byte size, SHA-256 (hex), the repo
/// it comes from and its path inside that repo. LegacyFileName is the name an older release saved it under.
/// </summary>
public sealed record LocalModelFile(
    string RelativePath, long Size, string Sha256, LocalModelRepo Repo, string RemotePath, string? LegacyFileName = null)
{
    /// <summary>The file's path inside its repo on <paramref name="source"/>; every source keeps the same layout.</summary>
    public string RemotePathOn(LocalModelSource source) => RemotePath;
}

/// <summary>本地 AI 用不用 GPU。设置里按 <see cref="LocalAIGpuModes.Key"/> 存。</summary>
public enum LocalAIGpuMode
{
    /// <summary>先用 GPU，GPU 跑崩了再用 CPU 重跑。</summary>
    Auto,
    /// <summary>只用 GPU，失败就失败。</summary>
    Gpu,
    /// <summary>只用 CPU。</summary>
    Cpu,
}

/// <summary>The settings keys of <see cref="LocalAIGpuMode"/>.</summary>
public static class LocalAIGpuModes
{
    public static string Key(LocalAIGpuMode mode) => mode switch
    {
        LocalAIGpuMode.Gpu => "gpu",
        LocalAIGpuMode.Cpu => "cpu",
        _ => "auto",
    };

    /// <summary>Null for a key no mode has.</summary>
    public static LocalAIGpuMode? Parse(string key) =>
        Enum.GetValues<LocalAIGpuMode>().Cast<LocalAIGpuMode?>().FirstOrDefault(m => Key(m!.Value) == key);
}

/// <summary>A local model run that failed: Message is for the user, Detail for the log.</summary>
public sealed class LocalAIException(string message, string detail) : Exception(message)
{
    public string Detail { get; } = detail;
}

/// <summary>A read-only copy of a list that compares equal to another holding equal items in the same order.</summary>
public sealed class EquatableArray<T>(IEnumerable<T> items) : IReadOnlyList<T>, IEquatable<EquatableArray<T>>
{
    private readonly T[] array = [.. items];

    public T this[int index] => array[index];
    public int Count => array.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)array).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(EquatableArray<T>? other) => other is not null && array.SequenceEqual(other.array);
    public override bool Equals(object? obj) => Equals(obj as EquatableArray<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in array) hash.Add(item);
        return hash.ToHashCode();
    }
}
