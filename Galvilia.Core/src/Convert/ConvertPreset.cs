/*
 * Holds one conversion preset as immutable data: shared identity fields plus settings for the
 * re-encode, audio-only and remux modes, and Mode decides which group applies. OutputExtension
 * picks the extension from Mode. OutputExtensionFor refines that per source file for audio-only by
 * asking AudioExtract.Plan. BuiltIns supplies three ready presets.
 */
using System.Text.Json.Serialization;
using Galvilia.Core.Encoders;

namespace Galvilia.Core.Convert;

// 一条转换预设 — 纯数据，无界面。共用字段（Id/Name/Mode）与各模式专属字段
// 同在这一个记录上。

public sealed record ConvertPreset
{
    // ——— 身份 ———

    public string Id { get; init; } = "custom";

    /// <summary>
    /// Defaults to empty; the built-ins fill it through Loc.L, so it holds a localized display
    /// label.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Left at the enum default unless set; it selects which field group matters and which branch
    /// OutputExtension takes.
    /// </summary>
    public ConvertMode Mode { get; init; }

    // ——— 重编码 ———

    public VideoCodec VideoCodec { get; init; }

    // 目标高度；null = 保持原分辨率。
    public int? TargetHeight { get; init; }

    /// <summary>
    /// The Ratio, CapMB and Manual fields below are each tied to one value of this setting.
    /// </summary>
    public ReencodeTargetMode TargetMode { get; init; }

    // Ratio 模式下的输出比例（百分比）。
    public int RatioPercent { get; init; } = 50;

    // CapMB 模式下的大小上限（MB）。
    public double CapMB { get; init; } = 25;

    // Manual 模式下的视频码率（kbps）。
    public int ManualKbps { get; init; } = 2500;

    // ——— 仅音频 ———

    public AudioExportFormat AudioFormat { get; init; }

    // 音频码率（kbps）。
    public int AudioBitrateKbps { get; init; } = 192;

    // 多音轨选择。
    public AudioPick AudioPick { get; init; }

    // 从 1 起的音轨序号（AudioPick.Ordinal）。
    public int AudioOrdinal { get; init; } = 1;

    // 绝对流索引。
    public int? AudioStreamIndex { get; init; }

    // ——— Remux ———

    // 容器扩展名："mp4" | "mov" | "mkv"。
    public string RemuxContainer { get; init; } = "mp4";

    // 音轨处理策略。
    public RemuxAudioPolicy RemuxAudioPolicy { get; init; }

    // 要排除的源音频流（绝对流索引）。
    public IReadOnlySet<int> RemuxExcludedAudio { get; init; } = new HashSet<int>();

    // 快速启动标志。
    public bool FastStart { get; init; } = true;

    // ——— Reencode 容器 ———

    public string ReencodeContainer { get; init; } = "mp4";

    // 磁盘上的扩展名。Remux 用 RemuxContainer；仅音频经 AudioExtract.FormatExtension 映射（缺省 m4a）；
    // 重编码限于 mp4/mov/mkv。
    public string OutputExtension
    {
        get
        {
            // Lowercased but otherwise passed through, so "MKV" becomes "mkv".
            if (Mode == ConvertMode.Remux) return RemuxContainer.ToLowerInvariant();
            // Falls back to m4a when FormatExtension yields null for the chosen format.
            if (Mode == ConvertMode.AudioOnly) return AudioExtract.FormatExtension(AudioFormat) ?? "m4a";
            // Case is ignored, so "MOV" gives "mov"; anything unlisted, such as "avi" or "",
            // becomes mp4.
            return ReencodeContainer.ToLowerInvariant() switch
            {
                "mov" => "mov",
                "mkv" => "mkv",
                _ => "mp4",
            };
        }
    }

    // 按源文件决定的输出扩展名。仅音频经 AudioExtract.Plan 决定，无结果时回落到 OutputExtension；
    // 其余模式同 OutputExtension。
    public string OutputExtensionFor(Galvilia.Core.Media.MediaInfo source) =>
        Mode == ConvertMode.AudioOnly
            ? AudioExtract.Plan(source, this).Extension ?? OutputExtension
            : OutputExtension;

    // ——— 内置预设 ———

    public static IReadOnlyList<ConvertPreset> BuiltIns =>
    [
        new()
        {
            // BuiltIns is expression-bodied, so each read builds a new list and new records.
            Id = "builtin.social10mb", Name = Galvilia.Core.Localization.Loc.L("微信 ≤10MB"),
            Mode = ConvertMode.Reencode, VideoCodec = VideoCodec.H264,
            TargetHeight = 720, TargetMode = ReencodeTargetMode.CapMB, CapMB = 10,
        },
        new()
        {
            Id = "builtin.1080p", Name = Galvilia.Core.Localization.Loc.L("1080p 均衡"),
            Mode = ConvertMode.Reencode, VideoCodec = VideoCodec.H264,
            TargetHeight = 1080, TargetMode = ReencodeTargetMode.Ratio, RatioPercent = 50,
        },
        new()
        {
            Id = "builtin.mp3", Name = Galvilia.Core.Localization.Loc.L("只要音频 MP3"),
            Mode = ConvertMode.AudioOnly, AudioFormat = AudioExportFormat.Mp3,
        },
    ];
}
