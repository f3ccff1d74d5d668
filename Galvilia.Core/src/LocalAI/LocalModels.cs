/*
 * Holds a fixed catalogue of local models and derives every property of a model from its
 * LocalModelId through switch expressions: the transcribe-model string, the engine, the key, the
 * display text, the expected files and the folder on disk. A model counts as installed only when
 * each catalogued file exists under Root with exactly the listed size, so Root and the Files table
 * together decide download state. UnavailableReason blocks the two full Large Whisper models on
 * low memory, read through the replaceable PhysicalMemoryGB delegate. InitialTranscriptionModel
 * combines that check with download state and the remembered choice to pick a default. The
 * formatting helpers turn byte counts into decimal units for display.
 */
using System.IO;
using System.Linq;
using Galvilia.Core.Localization;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// 本地模型清单与下载。
/// </summary>
public static class LocalModels
{
    /// <summary>
    /// Every known model, including the translation model HyMT2; TranscriptionModels is the same
    /// list without it.
    /// </summary>
    public static IReadOnlyList<LocalModelId> All { get; } =
    [
        LocalModelId.WhisperCppLargeV3Turbo,
        LocalModelId.WhisperCppLargeV3,
        LocalModelId.WhisperCppLargeV2,
        LocalModelId.WhisperCppMedium,
        LocalModelId.SenseVoice,
        LocalModelId.Qwen3Asr,
        LocalModelId.HyMT2,
    ];

    /// <summary>可以用来转写的模型：翻译模型不在其中。完整版排在 Turbo 后面：Turbo 是推荐项，要在它旁边。</summary>
    public static IReadOnlyList<LocalModelId> TranscriptionModels { get; } =
    [
        LocalModelId.WhisperCppLargeV3Turbo,
        LocalModelId.WhisperCppLargeV3,
        LocalModelId.WhisperCppLargeV2,
        LocalModelId.WhisperCppMedium,
        LocalModelId.SenseVoice,
        LocalModelId.Qwen3Asr,
    ];

    /// <summary>
    /// UnavailableReason allows half a gigabyte below this value, so a machine reporting 11.6 GB
    /// passes and one reporting 11.4 GB does not.
    /// </summary>
    public const double MinMemoryGBForLargeV3 = 12;

    /// <summary>物理内存（GB）。测试可替换。</summary>
    public static Func<double?> PhysicalMemoryGB { get; set; } = () =>
    {
        // TotalAvailableMemoryBytes is the memory the GC sees as available, which can be lower
        // than installed RAM under a memory limit; a non-positive value gives null, and null makes
        // UnavailableReason accept every model.
        long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Binary units: 17179869184 bytes gives 16.0.
        return bytes > 0 ? bytes / 1024d / 1024 / 1024 : null;
    };

    /// <summary>
    /// The returned string is the form InitialTranscriptionModel receives as the remembered model,
    /// and ForTranscribeModel maps it back; HyMT2 and unknown ids give null.
    /// </summary>
    public static string? TranscribeModel(LocalModelId id) => id switch
    {
        LocalModelId.WhisperCppLargeV3Turbo => "large-v3-turbo",
        LocalModelId.WhisperCppLargeV3      => "large-v3",
        LocalModelId.WhisperCppLargeV2      => "large-v2",
        LocalModelId.WhisperCppMedium       => "medium",
        LocalModelId.SenseVoice             => "sensevoice",
        LocalModelId.Qwen3Asr               => "qwen3-asr-1.7b",
        _ => null,
    };

    /// <summary>第一次打开转写对话框的默认模型：用户上次选的优先；不行就挑机器支持又下好了的；都没有就默认 Turbo 让用户下载。
    /// 「上次选的」和「装了的」不能分开成两个函数各管一段：先信记住的再看装没装，没装时会落回不被支持的完整版。</summary>
    public static LocalModelId InitialTranscriptionModel(string? rememberedModel)
    {
        // Only models that pass the memory check are candidates, kept in TranscriptionModels order
        // so Turbo is tried first.
        List<LocalModelId> available = [.. TranscriptionModels.Where(m => UnavailableReason(m) == null)];
        // The remembered choice wins only if it is allowed on this machine and fully downloaded.
        if (ForTranscribeModel(rememberedModel) is { } rememberedReady && available.Contains(rememberedReady) && IsDownloaded(rememberedReady))
        {
            return rememberedReady;
        }
        // The cast to nullable makes FirstOrDefault give null when nothing is downloaded, instead
        // of the enum's default value, which would look like a real model.
        if (available.Cast<LocalModelId?>().FirstOrDefault(id => IsDownloaded(id!.Value)) is { } downloaded)
        {
            return downloaded;
        }
        // Nothing usable is downloaded, so the remembered model is offered for download if it is
        // allowed; a remembered large-v3 on an 8 GB machine is skipped here and Turbo is returned.
        if (ForTranscribeModel(rememberedModel) is { } remembered && available.Contains(remembered))
        {
            return remembered;
        }
        return LocalModelId.WhisperCppLargeV3Turbo;
    }

    /// <summary>
    /// Searches TranscriptionModels in order for the id whose TranscribeModel string matches; no
    /// transcription id maps to null, so a null, unknown or HyMT2 string returns null.
    /// </summary>
    public static LocalModelId? ForTranscribeModel(string? model) =>
        TranscriptionModels.Cast<LocalModelId?>().FirstOrDefault(id => TranscribeModel(id!.Value) == model);

    /// <summary>转写用哪个引擎。</summary>
    public static string? Engine(LocalModelId id) => id switch
    {
        LocalModelId.WhisperCppLargeV3Turbo
            or LocalModelId.WhisperCppLargeV3
            or LocalModelId.WhisperCppLargeV2
            or LocalModelId.WhisperCppMedium => "whisper",
        LocalModelId.SenseVoice => "sensevoice",
        LocalModelId.Qwen3Asr => "qwen3",
        _ => null,
    };

    /// <summary>
    /// True only for Large v2 and Medium.
    /// </summary>
    public static bool UsesGreedyDecoding(LocalModelId id) =>
        id is LocalModelId.WhisperCppLargeV2 or LocalModelId.WhisperCppMedium;

    /// <summary>模型的标识。</summary>
    public static string Key(LocalModelId id) => id switch
    {
        LocalModelId.HyMT2 => "hymt2",
        LocalModelId.WhisperCppLargeV3Turbo => "whisperCpp.large-v3-turbo",
        LocalModelId.WhisperCppLargeV3      => "whisperCpp.large-v3",
        LocalModelId.WhisperCppLargeV2      => "whisperCpp.large-v2",
        LocalModelId.WhisperCppMedium       => "whisperCpp.medium",
        LocalModelId.SenseVoice             => "senseVoice",
        LocalModelId.Qwen3Asr               => "qwen3Asr.1.7b",
        _ => id.ToString(),
    };

    /// <summary>
    /// Each text goes through Loc.L; an unknown id falls back to the enum member name, which is not
    /// passed through it.
    /// </summary>
    public static string DisplayName(LocalModelId id) => id switch
    {
        LocalModelId.HyMT2 => Loc.L("Hy-MT2 离线翻译模型（1.8B）"),
        LocalModelId.WhisperCppLargeV3Turbo => Loc.L("whisper.cpp · Large v3 Turbo（推荐）"),
        LocalModelId.WhisperCppLargeV3      => Loc.L("whisper.cpp · Large v3 完整版"),
        LocalModelId.WhisperCppLargeV2      => Loc.L("whisper.cpp · Large v2"),
        LocalModelId.WhisperCppMedium       => Loc.L("whisper.cpp · Medium"),
        LocalModelId.SenseVoice             => Loc.L("多语增强（中/粤/英/日/韩）"),
        LocalModelId.Qwen3Asr               => Loc.L("Qwen3-ASR · 1.7B（含时间轴对齐）"),
        _ => id.ToString(),
    };

    /// <summary>
    /// An unknown id gives an empty string rather than null.
    /// </summary>
    public static string Summary(LocalModelId id) => id switch
    {
        LocalModelId.HyMT2 => Loc.L("腾讯官方翻译模型，本机离线运行，不联网、不产生费用"),
        LocalModelId.WhisperCppLargeV3Turbo => Loc.L("速度快、准确率高，大多数视频选它就行"),
        LocalModelId.WhisperCppLargeV3      => Loc.L("准确率最高，速度明显慢，需要 12 GB 以上内存"),
        LocalModelId.WhisperCppLargeV2      => Loc.L("和 WhisperDesktop 同一个模型，比 Turbo 慢、比完整版快，需要 12 GB 以上内存"),
        LocalModelId.WhisperCppMedium       => Loc.L("和 WhisperDesktop 同一个模型，文件小，速度接近 Turbo"),
        LocalModelId.SenseVoice             => Loc.L("普通话、粤语、中英混说、日语、韩语识别更准"),
        LocalModelId.Qwen3Asr               => Loc.L("阿里通义千问语音识别，自带标点，另用对齐模型定每个字的时间"),
        _ => "",
    };

    /// <summary>
    /// Each entry carries an expected byte size, which IsDownloaded, RemainingBytes and TotalBytes
    /// compare with the length on disk. A model with two files counts as downloaded only when both
    /// match. Large v2 also passes an older file name as LegacyFileName. An unknown id gets an
    /// empty list, which IsDownloaded reports as downloaded because All over an empty sequence is
    /// true.
    /// </summary>
    public static IReadOnlyList<LocalModelFile> Files(LocalModelId id) => id switch
    {
        LocalModelId.HyMT2 => [
            new LocalModelFile("Hy-MT2-1.8B-Q4_K_M.gguf", 1133080448,
                "dc5f44fcf1fa496ee7ad725982c0c8c553a4de00259b53af84c4b89fb0c06699",
                LocalModelRepo.HyMT2, "Hy-MT2-1.8B-Q4_K_M.gguf"),
        ],
        LocalModelId.WhisperCppLargeV3Turbo => [
            new LocalModelFile("ggml-large-v3-turbo.bin", 1624555275,
                "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69",
                LocalModelRepo.WhisperCpp, "ggml-large-v3-turbo.bin"),
        ],
        LocalModelId.WhisperCppLargeV3 => [
            new LocalModelFile("ggml-large-v3.bin", 3095033483,
                "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2",
                LocalModelRepo.WhisperCpp, "ggml-large-v3.bin"),
        ],
        LocalModelId.WhisperCppLargeV2 => [
            new LocalModelFile("ggml-large-v2.bin", 3094623691,
                "9a423fe4d40c82774b6af34115b8b935f34152246eb19e80e376071d3f999487",
                LocalModelRepo.WhisperCpp, "ggml-large-v2.bin", LegacyFileName: "ggml-large.bin"),
        ],
        LocalModelId.WhisperCppMedium => [
            new LocalModelFile("ggml-medium.bin", 1533763059,
                "6c14d5adee5f86394037b4e4e8b59f1673b6cee10e3cf0b11bbdbee79c156208",
                LocalModelRepo.WhisperCpp, "ggml-medium.bin"),
        ],
        LocalModelId.SenseVoice => [
            new LocalModelFile("model.int8.onnx", 239233841,
                "c71f0ce00bec95b07744e116345e33d8cbbe08cef896382cf907bf4b51a2cd51",
                LocalModelRepo.SenseVoice, "model.int8.onnx"),
            new LocalModelFile("tokens.txt", 315894,
                "f449eb28dc567533d7fa59be34e2abca8784f771850c78a47fb731a31429a1dc",
                LocalModelRepo.SenseVoice, "tokens.txt"),
        ],
        LocalModelId.Qwen3Asr => [
            new LocalModelFile("qwen3-asr-1.7b-q8_0.gguf", 2506723200,
                "9851ab996591a2d0cb0efb216002764b509c86bd40c95e613d7b65b8e69c8a6e",
                LocalModelRepo.Qwen3Asr, "qwen3-asr-1.7b-q8_0.gguf"),
            new LocalModelFile("qwen3-forced-aligner-0.6b-q8_0.gguf", 985594624,
                "539df5dd0fe1721e378ac13bfac9a26b1260dafb62d892c518c1f21244762636",
                LocalModelRepo.Qwen3ForcedAligner, "qwen3-forced-aligner-0.6b-q8_0.gguf"),
        ],
        _ => Array.Empty<LocalModelFile>(),
    };

    /// <summary>显示用总大小。</summary>
    public static long TotalBytes(LocalModelId id) => Files(id).Sum(f => f.Size);

    /// <summary>模型根目录。</summary>
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "Galvilia", "models");

    /// <summary>
    /// All four Whisper models share one whisper.cpp folder, so their file names must stay
    /// distinct; an unknown id uses its Key as the folder name.
    /// </summary>
    public static string Directory(LocalModelId id) => Path.Combine(Root, id switch
    {
        LocalModelId.HyMT2 => "hymt2",
        LocalModelId.WhisperCppLargeV3Turbo or LocalModelId.WhisperCppLargeV3
            or LocalModelId.WhisperCppLargeV2 or LocalModelId.WhisperCppMedium => "whisper.cpp",
        LocalModelId.SenseVoice => "sensevoice",
        LocalModelId.Qwen3Asr => "qwen3-asr",
        _ => Key(id),
    });

    /// <summary>
    /// Forward slashes in the relative path become the platform separator, so nested paths resolve
    /// on every OS.
    /// </summary>
    public static string LocalPath(LocalModelId id, LocalModelFile file) =>
        Path.Combine(Directory(id), file.RelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// An in-progress file sits beside the final file with a .partial suffix; BytesOnDisk counts
    /// both.
    /// </summary>
    public static string PartialPath(LocalModelId id, LocalModelFile file) => LocalPath(id, file) + ".partial";

    /// <summary>
    /// A file that is truncated or larger than listed counts as not downloaded; file contents are
    /// not hashed here.
    /// </summary>
    public static bool IsDownloaded(LocalModelId id) => Files(id).All(f => FileSize(LocalPath(id, f)) == f.Size);

    /// <summary>还要下载多少字节（已下好的不算）。</summary>
    public static long RemainingBytes(LocalModelId id) =>
        Files(id).Where(f => FileSize(LocalPath(id, f)) != f.Size).Sum(f => f.Size);

    /// <summary>
    /// Missing files count as zero; when a final file and a partial file both exist, the sum can
    /// exceed TotalBytes.
    /// </summary>
    public static long BytesOnDisk(LocalModelId id) =>
        Files(id).Sum(f => (FileSize(LocalPath(id, f)) ?? 0) + (FileSize(PartialPath(id, f)) ?? 0));

    public static string? UnavailableReason(LocalModelId id)
    {
        // Only Large v3 and Large v2 are ever refused, and only when memory can be read. With 8 GB
        // reported, 8 < 11.5, so a reason is returned.
        if (id is LocalModelId.WhisperCppLargeV3 or LocalModelId.WhisperCppLargeV2
            && PhysicalMemoryGB() is { } gb && gb < MinMemoryGBForLargeV3 - 0.5)
        {
            // Math.Round rounds halves to even, so 7.5 GB shows as 8 and 6.5 GB as 6.
            return Loc.Lf(
                id == LocalModelId.WhisperCppLargeV2
                    ? "这台电脑内存约 {0} GB，Large v2 需要 12 GB 以上，请改用 Turbo"
                    : "这台电脑内存约 {0} GB，完整版需要 12 GB 以上，请改用 Turbo",
                Math.Round(gb));
        }
        // Null means usable; InitialTranscriptionModel builds its candidate list on this.
        return null;
    }

    /// <summary>
    /// HyMT2 has a single file, so index 0 is its model path.
    /// </summary>
    public static string HyMT2ModelPath => LocalPath(LocalModelId.HyMT2, Files(LocalModelId.HyMT2)[0]);

    public static long? FileSize(string path)
    {
        try
        {
            // A missing file gives null. The listed exceptions from a malformed path or denied
            // access also give null, so status checks do not throw for them.
            FileInfo info = new(path);
            return info.Exists ? info.Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>大于 1 GB 时保留两位小数：25 MB 分片和 3.5 GB 模型不该显示成同一个数。</summary>
    public static string FormatBytesPrecise(long bytes)
        => bytes >= 1_000_000_000
            ? (bytes / 1_000_000_000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " GB"
            : FormatBytes(bytes);

    /// <summary>
    /// Decimal units, not binary: 1624555275 bytes shows as 1.6 GB here and 1.62 GB in
    /// FormatBytesPrecise. 999999 bytes shows as 1000 KB, because the rounding happens after the
    /// unit is chosen.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1_000_000_000)
        {
            return (bytes / 1_000_000_000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        }
        if (bytes >= 1_000_000)
        {
            return (bytes / 1_000_000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }
        if (bytes >= 1_000)
        {
            return (bytes / 1_000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
        }
        // Anything below 1000, including zero and negative values, prints the raw count; unlike
        // the branches above, this uses the current culture.
        return bytes.ToString() + " B";
    }
}
