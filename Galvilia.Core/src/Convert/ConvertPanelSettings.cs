/*
 * Holds the convert page's immutable control state and turns it into a per-batch ConvertPreset. It
 * also provides helpers for what happens after a batch finishes. ToPreset runs Normalized first,
 * so every projected value is already clamped or reset to FactoryDefault before the batch-mode
 * downgrades apply. BuiltIns builds three named presets from FactoryDefault with with-expressions.
 * CompletionActions maps completion actions to display text and persistence keys, filters finished
 * jobs down to output files that exist (Targets), and groups those paths by folder (RevealGroups).
 */
namespace Galvilia.Core.Convert;

using Galvilia.Core.Encoders;
using static Galvilia.Core.Localization.Loc;

/// <summary>
/// 转换页的控制状态（单批内统一配置母本）：模式/编码/目标/文件体积/比例/码率/格式/封装。
/// <see cref="ToPreset"/> 把状态投影为一条 <see cref="ConvertPreset"/>；<see cref="Normalized"/> 钳制越界值、把非法封装/分辨率档回落到
/// <see cref="FactoryDefault"/> 或原始分辨率。不可变值。
/// </summary>
public sealed record ConvertPanelSettings
{
    /// <summary>转码比例的上下界/步长（%）。</summary>
    public const int RatioMin = 10, RatioMax = 90, RatioStep = 5;

    /// <summary>工厂默认：1080p · 50% · 封装 MP4 · 体积 25 MB · 码率 2500 kbps。</summary>
    public static ConvertPanelSettings FactoryDefault { get; } = new();

    /// <summary>转换模式。</summary>
    public ConvertMode Mode { get; init; }
    /// <summary>封装注册表 id（<see cref="RemuxCompatibility.Containers"/>）；非法值由 <see cref="Normalized"/> 回落默认。</summary>
    public string RemuxContainer { get; init; } = "mp4";
    /// <summary>音轨策略（<see cref="ToPreset"/> 在 batch 侧把 Custom 降级为 All）。</summary>
    public RemuxAudioPolicy RemuxAudioPolicy { get; init; }
    /// <summary>目标编解码。</summary>
    public VideoCodec VideoCodec { get; init; }
    /// <summary>目标高度（档位）；<c>null</c>/非法 = 原始分辨率。</summary>
    public int? TargetHeight { get; init; } = 1080;
    /// <summary>目标体积/码率模式。</summary>
    public ReencodeTargetMode TargetMode { get; init; }
    /// <summary>按比例缩小的比例 %（10–90）。</summary>
    public int RatioPercent { get; init; } = 50;
    /// <summary>文件体积目标 MB。</summary>
    public double CapMB { get; init; } = 25;
    /// <summary>手动码率 kbps。</summary>
    public int ManualKbps { get; init; } = 2500;
    /// <summary>音频波道（默认 / 指定）。</summary>
    public AudioPick AudioPick { get; init; }
    /// <summary>指定音频时的 1 基音轨序号（<see cref="Normalized"/> 钳制到 1–16）。</summary>
    public int AudioOrdinal { get; init; } = 1;
    /// <summary>纯音频输出格式。</summary>
    public AudioExportFormat AudioFormat { get; init; }

    /// <summary>钳制越界值（比例 10–90 / 体积与码率须 &gt; 0 / AudioOrdinal 1–16）+ 封装 id 校验回落
    /// + 分辨率档校验回落（<see cref="ConvertResolution.IsSupported"/>）。</summary>
    public ConvertPanelSettings Normalized() => this with
    {
        RemuxContainer = RemuxCompatibility.Containers.Contains(RemuxContainer) ? RemuxContainer
            : ConvertPanelSettings.FactoryDefault.RemuxContainer,
        TargetHeight = ConvertResolution.IsSupported(TargetHeight) ? TargetHeight : (int?)null,
        RatioPercent = Math.Clamp(RatioPercent, RatioMin, RatioMax),
        CapMB = CapMB > 0 && double.IsFinite(CapMB) ? CapMB : ConvertPanelSettings.FactoryDefault.CapMB,
        ManualKbps = ManualKbps > 0 ? ManualKbps : ConvertPanelSettings.FactoryDefault.ManualKbps,
        AudioOrdinal = Math.Clamp(AudioOrdinal, 1, AudioExtract.MaxOrdinal),
    };

    /// <summary>投影为单批次用的 <see cref="ConvertPreset"/>。<paramref name="excludedAudio"/> 为音轨排除集（仅 Custom 策略时生效）；
    /// <paramref name="audioStreamIndex"/> 为 ffmpeg 全局索引（仅指定音频时生效）。
    /// <paramref name="batch"/>（批次路径）把 Custom 降级为 All + 指定音频降级为默认。</summary>
    public ConvertPreset ToPreset(bool fastStart, IReadOnlySet<int>? excludedAudio = null, int? audioStreamIndex = null, bool batch = false)
    {
        // Normalizing first means the preset never carries an out-of-range ratio, a non-positive
        // size or bitrate, an unknown container or an unsupported height. For example,
        // RatioPercent 95 becomes 90, and CapMB 0 or NaN becomes 25.
        var s = Normalized();
        // In batch mode a Custom audio-track policy becomes All, so the excludedAudio argument is
        // dropped further down. Outside batch mode the normalized policy passes through unchanged.
        var policy = batch && s.RemuxAudioPolicy == RemuxAudioPolicy.Custom ? RemuxAudioPolicy.All : s.RemuxAudioPolicy;
        // In batch mode an Explicit audio pick likewise becomes Default, which makes
        // AudioStreamIndex null below.
        var pick = batch && s.AudioPick == AudioPick.Explicit ? AudioPick.Default : s.AudioPick;
        // The derived fields depend on the downgraded policy and pick, not on the raw settings.
        // AudioStreamIndex is kept only for Explicit. RemuxExcludedAudio is the given set, or a
        // new empty set when it is null, only for Custom; every other case gets a fresh empty set.
        // Name is chosen by Mode, and any mode other than Remux or AudioOnly uses ReencodeName.
        return new ConvertPreset
        {
            Id = "panel",
            Name = s.Mode switch { ConvertMode.Remux => L("无损直通"), ConvertMode.AudioOnly => L("只要音频"), _ => ReencodeName(s) },
            Mode = s.Mode, VideoCodec = s.VideoCodec, TargetHeight = s.TargetHeight, TargetMode = s.TargetMode,
            RatioPercent = s.RatioPercent, CapMB = s.CapMB, ManualKbps = s.ManualKbps, AudioFormat = s.AudioFormat,
            AudioPick = pick, AudioOrdinal = s.AudioOrdinal,
            AudioStreamIndex = pick == AudioPick.Explicit ? audioStreamIndex : null,
            RemuxContainer = s.RemuxContainer, RemuxAudioPolicy = policy,
            RemuxExcludedAudio = policy == RemuxAudioPolicy.Custom ? excludedAudio ?? new HashSet<int>() : new HashSet<int>(),
            FastStart = fastStart,
        };
    }

    /// <summary>历史 / 描述用再编码名：<c>{编码} {高度}p · {缩小到/码率/不大于} MB</c>。</summary>
    public static string ReencodeName(ConvertPanelSettings s)
    {
        // Every codec value other than Hevc is labelled H.264.
        var codec = s.VideoCodec == VideoCodec.Hevc ? "HEVC" : "H.264";
        // A null TargetHeight shows the localized original-resolution text; otherwise, for
        // example, 720 gives "720p".
        var height = s.TargetHeight is { } h ? $"{h}p" : L("原始分辨率");
        // Any TargetMode other than CapMB or ManualKbps falls through to the ratio text. The CapMB
        // format 0.## prints 10 as "10" and 12.345 as "12.35".
        var target = s.TargetMode switch
        {
            ReencodeTargetMode.CapMB => Lf("不大于 {0:0.##} MB", s.CapMB),
            ReencodeTargetMode.ManualKbps => $"{s.ManualKbps} kbps",
            _ => Lf("缩小到 {0}%", s.RatioPercent),
        };
        // The settings are used as given, without normalizing them here. ToPreset passes settings
        // it has already normalized. Example: Hevc, height 1080, Ratio 50 gives "HEVC 1080p · "
        // followed by the localized shrink-to-50% text.
        return $"{codec} {height} · {target}";
    }

    /// <summary>内置预设（每次读取新建列表）。</summary>
    public static IReadOnlyList<NamedPanelPreset> BuiltIns =>
    [
        new NamedPanelPreset("builtin.social10mb", L("微信 ≤10MB"), FactoryDefault with
        {
            Mode = ConvertMode.Reencode, VideoCodec = VideoCodec.H264, TargetHeight = 720,
            TargetMode = ReencodeTargetMode.CapMB, CapMB = 10,
        }, true),
        new NamedPanelPreset("builtin.1080p", L("1080p 均衡"), FactoryDefault with
        {
            Mode = ConvertMode.Reencode, VideoCodec = VideoCodec.H264, TargetHeight = 1080,
            TargetMode = ReencodeTargetMode.Ratio, RatioPercent = 50,
        }, true),
        new NamedPanelPreset("builtin.mp3", L("只要音频 MP3"), FactoryDefault with
        {
            Mode = ConvertMode.AudioOnly, AudioPick = AudioPick.Default, AudioFormat = AudioExportFormat.Mp3,
        }, true),
    ];
}

/// <summary>转换预设：名称 + 配置母本。<paramref name="IsBuiltIn"/> 标记内置预设。</summary>
public sealed record NamedPanelPreset(
    string Id,
    string Name,
    ConvertPanelSettings Settings,
    bool IsBuiltIn = false);

/// <summary>完成动作。</summary>
public static class CompletionActions
{
    /// <summary>全部完成动作（含 No Op，供 UI 遍历；只读列表）。</summary>
    public static IReadOnlyList<CompletionAction> All { get; } =
    [
        CompletionAction.None,
        CompletionAction.RevealInExplorer,
        CompletionAction.PlayFirst,
    ];

    /// <summary>用户可见字面量。</summary>
    public static string DisplayName(CompletionAction a) => a switch
    {
        CompletionAction.RevealInExplorer => L("在资源管理器中显示"),
        CompletionAction.PlayFirst => L("播放第一个成品"),
        _ => L("不做任何事"),
    };

    /// <summary>持久化键 `none` / `revealInExplorer` / `playFirst`；
    /// 未知值回落 <see cref="CompletionAction.None"/>（<see cref="Parse"/>）。</summary>
    public static string Key(CompletionAction a) => a switch
    {
        CompletionAction.RevealInExplorer => "revealInExplorer",
        CompletionAction.PlayFirst => "playFirst",
        _ => "none",
    };

    /// <summary>
    /// Parse is the inverse of Key and matches exactly and case-sensitively. Null, empty or any
    /// other string, such as "RevealInExplorer", yields None, so Parse(Key(a)) round-trips for all
    /// three actions.
    /// </summary>
    public static CompletionAction Parse(string? key) => key switch
    {
        "revealInExplorer" => CompletionAction.RevealInExplorer,
        "playFirst" => CompletionAction.PlayFirst,
        _ => CompletionAction.None,
    };

    /// <summary>当场成功产物路径：前两项均为真 + 路径非空 + 文件存在（可注入 <paramref name="exists"/> 做确定性单测），保持原顺序。</summary>
    public static IReadOnlyList<string> Targets(
        IEnumerable<(bool Success, bool Idle, string? ActualOutputPath)> ran,
        Func<string, bool>? exists = null)
    {
        // When no delegate is given, existence is checked against the real file system.
        exists ??= File.Exists;
        // A job counts only when Success and Idle are both true and the path is non-null. The
        // existence check comes last, so exists is never called with null. The result is a new
        // list in input order, and duplicates are kept.
        return [.. ran.Where(j => j.Success && j.Idle && j.ActualOutputPath is { }
                && exists(j.ActualOutputPath)).Select(j => j.ActualOutputPath!)];
    }

    /// <summary>定位动作分组：按 <c>Path.GetDirectoryName</c> 分组（大小写不敏感，空目录归入 ""），按首见顺序最多取
    /// <paramref name="maxWindows"/> 组，其余丢弃。</summary>
    public static IReadOnlyList<(string Key, IReadOnlyList<string> Targets)> RevealGroups(
        IReadOnlyList<string> targets, int maxWindows = 3)
    {
        // GroupBy keeps groups in first-seen order, and paths whose directory name is null share
        // the "" group. Case-insensitive keys put "C:\A\x.mp4" and "c:\a\y.mp4" in one group,
        // keyed by the first spelling seen. Take then drops groups past maxWindows: four folders
        // with the default 3 keep the first three, and zero or a negative value yields an empty
        // list.
        return [.. targets.GroupBy(t => Path.GetDirectoryName(t) ?? "", StringComparer.OrdinalIgnoreCase)
            .Take(maxWindows)
            .Select(g =>
            {
                // Each group is copied into its own list, so the returned tuples do not hold on to
                // the lazy grouping.
                IReadOnlyList<string> list = [.. g];
                return (g.Key, list);
            })];
    }
}
