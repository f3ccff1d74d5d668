/*
 * Holds the shared types for batch subtitle work: a live-preview result record, a
 * speech-recognizer interface with a local and a BreezeWhisper implementation, localized labels
 * for batch options, and the layout options shared by every video in a batch. Each recognizer's
 * CheckAsync stores the model or choice that its later RecognizeAsync calls use. If CheckAsync is
 * skipped, the local recognizer uses its default model and the BreezeWhisper one passes a null
 * choice. The label helpers turn enum values into localized text.
 */
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Batch;

/// <summary>实时预览的结果：渲染出的 PNG、画面方向、来源名称，以及字幕文字是否为示例。</summary>
public sealed record LivePreviewResult(byte[] Png, VideoOrientation Orientation, string SourceName, bool TextIsSample, string TextNote);

/// <summary>识别一个视频的语音：见 <see cref="BreezeWhisperBatchRecognizer"/> 和 <see cref="LocalBatchRecognizer"/>。</summary>
public interface IBatchRecognizer {
    /// <summary>
    /// Reports whether recognition can run, and in both implementations also fixes the model or
    /// choice that RecognizeAsync will use.
    /// </summary>
    Task<CapabilityResult> CheckAsync(CancellationToken ct);
    Task<TranscribeOutcome> RecognizeAsync(string videoPath, Action<TranscribeProgress>? progress, CancellationToken ct);
    /// <summary>默认不经过 BreezeWhisper。</summary>
    bool UsesBreezeWhisper => false;
    /// <summary>
    /// A default interface member, reachable only through the interface type. LocalBatchRecognizer
    /// does not define it, so it gets LocalTranscriber's phase wording.
    /// </summary>
    string PhaseText(string phase) => LocalTranscriber.PhaseText(phase);
}

/// <summary>本地识别：用 LocalTranscriber，不经过 BreezeWhisper。</summary>
public sealed class LocalBatchRecognizer : IBatchRecognizer {
    private readonly FfmpegPaths paths;
    /// <summary>
    /// Read only when CheckAsync runs, so a choice remembered after that has no effect until the
    /// next check.
    /// </summary>
    private readonly Func<TranscribeChoice?> rememberedChoice;
    /// <summary>
    /// Read on every RecognizeAsync call, so each video picks up the current variant setting.
    /// </summary>
    private readonly Func<string?> zhVariant;
    private readonly Action<string>? log;

    public LocalBatchRecognizer(FfmpegPaths paths, Func<TranscribeChoice?> rememberedChoice, Func<string?> zhVariant, Action<string>? log) {
        this.paths = paths;
        this.rememberedChoice = rememberedChoice;
        this.zhVariant = zhVariant;
        this.log = log;
    }

    /// <summary>
    /// Stays at this default until CheckAsync replaces it with the remembered or initial model.
    /// </summary>
    public LocalModelId Model { get; private set; } = LocalModelId.WhisperCppLargeV3Turbo;

    public Task<CapabilityResult> CheckAsync(CancellationToken ct) {
        // The unavailable reason is checked before the download state, so an unusable model
        // reports that reason instead of "not downloaded".
        Model = LocalModels.InitialTranscriptionModel(rememberedChoice()?.Model);
        var reason = LocalModels.UnavailableReason(Model);
        if (reason != null) {
            return Task.FromResult(new CapabilityResult(CapabilityOutcome.Unreachable, null, null, reason));
        }
        // Both failure paths return Unreachable with only a message. A downloaded, available model
        // returns Ok.
        return Task.FromResult(!LocalModels.IsDownloaded(Model)
            ? new CapabilityResult(CapabilityOutcome.Unreachable, null, null, Loc.Lf("识别模型「{0}」还没下载", LocalModels.DisplayName(Model)))
            : new CapabilityResult(CapabilityOutcome.Ok));
    }

    /// <summary>
    /// Builds a new transcriber for each video with language "auto", using the Model chosen by the
    /// last CheckAsync.
    /// </summary>
    public Task<TranscribeOutcome> RecognizeAsync(string videoPath, Action<TranscribeProgress>? progress, CancellationToken ct) =>
        new LocalTranscriber(paths) { Log = log, ZhVariant = zhVariant() }
            .TranscribeVideoAsync(videoPath, Model, "auto", progress, ct);
}

/// <summary>连着 <see cref="BreezeWhisperClient"/> 一起用的识别方式。</summary>
public sealed class BreezeWhisperBatchRecognizer : IBatchRecognizer {
    private readonly Func<BreezeWhisperClient> clientFactory;
    private readonly FfmpegPaths paths;
    private readonly Func<TranscribeChoice?> rememberedChoice;
    private readonly Func<string?> zhVariant;
    private readonly string clientVersion;
    /// <summary>
    /// Null when the capability check gave no capability or TranscribeOptions.From returned null.
    /// It is then passed as-is to TranscribeVideoAsync.
    /// </summary>
    private TranscribeChoice? choice;

    public BreezeWhisperBatchRecognizer(Func<BreezeWhisperClient> clientFactory, FfmpegPaths paths, Func<TranscribeChoice?> rememberedChoice, Func<string?> zhVariant, string clientVersion) {
        this.clientFactory = clientFactory;
        this.paths = paths;
        this.rememberedChoice = rememberedChoice;
        this.zhVariant = zhVariant;
        this.clientVersion = clientVersion;
    }

    public bool UsesBreezeWhisper => true;
    public string PhaseText(string phase) => BreezeWhisperClient.PhaseText(phase);

    public async Task<CapabilityResult> CheckAsync(CancellationToken ct) {
        // Each check and each recognition creates its own client and disposes it when done, so no
        // connection is shared between calls.
        using var client = clientFactory();
        var result = await client.CheckCapabilityAsync(null, ct).ConfigureAwait(false);
        choice = result.Capability is { } cap
            ? TranscribeOptions.From(cap)?.InitialChoice(rememberedChoice())
            : null;
        return result;
    }

    public async Task<TranscribeOutcome> RecognizeAsync(string videoPath, Action<TranscribeProgress>? progress, CancellationToken ct) {
        using var client = clientFactory();
        return await client
            .TranscribeVideoAsync(paths, videoPath, choice, zhVariant(), clientVersion, progress, ct)
            .ConfigureAwait(false);
    }
}

/// <summary>枚举在界面上的文字。</summary>
public static class BatchChoices {
    /// <summary>
    /// These two-way labels test one value only, so any other value, including an undefined one,
    /// gets the second label.
    /// </summary>
    public static string DisplayName(VideoOrientation o) => o == VideoOrientation.Portrait ? Loc.L("竖屏") : Loc.L("横屏");
    public static string DisplayName(BatchSplitTiming t) => t == BatchSplitTiming.AfterTranslation ? Loc.L("翻译后") : Loc.L("翻译前");
    public static string DisplayName(BatchOutputContainer c) => c == BatchOutputContainer.FollowSource ? Loc.L("跟随原文件") : Loc.L("统一 MP4");
    public static string DisplayName(BatchNamingStyle n) => n == BatchNamingStyle.LanguageTag ? Loc.L("语言标记") : Loc.L("中文后缀");
    public static string DisplayName(BatchOutputLocation l) => l == BatchOutputLocation.SourceFolder ? Loc.L("原视频所在目录") : Loc.L("独立子文件夹");
    /// <summary>
    /// Any value other than High or Small shows as the balanced label.
    /// </summary>
    public static string DisplayName(BatchVideoQuality q) => q switch {
        BatchVideoQuality.High => Loc.L("高画质"),
        BatchVideoQuality.Small => Loc.L("小体积"),
        _ => Loc.L("均衡")
    };
    public static string DisplayName(BatchSourcePreference p) => p == BatchSourcePreference.PreferEmbedded ? Loc.L("优先内嵌轨") : Loc.L("自动（外挂优先）");
    public static string DisplayName(BatchProcessingOrder o) => o == BatchProcessingOrder.ShortestFirst ? Loc.L("短的先跑") : Loc.L("跟列表一致");

    public static string Summary(BatchVideoQuality q) => q switch {
        BatchVideoQuality.High => Loc.L("码率跟随源文件，体积接近原片，画质损失最小。"),
        BatchVideoQuality.Small => Loc.L("视频码率 720p 及以下 1.2M / 1080p 2.5M / 1440p 5M / 4K 8M（不超过源文件），音频 128 kbps。"),
        _ => Loc.L("视频码率 720p 5M / 1080p 8M / 4K 20M（不超过源文件），音频 128 kbps。")
    };
    public static string Summary(BatchSourcePreference p) => p == BatchSourcePreference.PreferEmbedded
        ? Loc.L("优先使用视频内嵌的字幕，没有时再用同名 .srt。")
        : Loc.L("优先使用同名 .srt，没有时再用视频内嵌的字幕。");
    public static string Summary(BatchProcessingOrder o) => o == BatchProcessingOrder.ShortestFirst ? Loc.L("先处理时长短的视频，更快拿到第一批成品。") : Loc.L("按列表顺序处理。");
    public static string Summary(BatchSplitTiming t) => t == BatchSplitTiming.AfterTranslation
        ? Loc.L("先翻译，再按「每条最多字数」拆分译文。不能用双语，时间轴误差也比「翻译前」大。")
        : Loc.L("先按「每条最多字数」拆分原文，再翻译。双语上下行始终对齐。");

    /// <summary>
    /// Unknown modes fall back to the enum's own name instead of a localized label.
    /// </summary>
    public static string ModeName(SubtitleExportMode m) => m switch {
        SubtitleExportMode.OriginalOnly => Loc.L("仅原文"),
        SubtitleExportMode.TranslatedOnly => Loc.L("仅译文"),
        SubtitleExportMode.Bilingual => Loc.L("双语（原上译下）"),
        SubtitleExportMode.BilingualTranslatedFirst => Loc.L("双语（译上原下）"),
        _ => m.ToString()
    };

    /// <summary>
    /// True only for the two bilingual modes, which put the original and the translation on
    /// separate lines of one cue.
    /// </summary>
    public static bool IsTwoLine(SubtitleExportMode m) => m is SubtitleExportMode.Bilingual or SubtitleExportMode.BilingualTranslatedFirst;
}

/// <summary>整批任务各个视频共用的选项。</summary>
public sealed record BatchLayout {
    /// <summary>
    /// Bounds and default for the per-cue character count. This record does not itself clamp
    /// MaxCharsPerCue to them.
    /// </summary>
    public const int MaxCharsMin = 4;
    public const int MaxCharsMax = 60;
    public const int DefaultMaxChars = 14;

    public double FontSize { get; init; } = 28;
    public double VerticalPosition { get; init; } = 0.04;
    /// <summary>每条字幕最多字数；没有值或不大于 0 时不拆分。</summary>
    public int? MaxCharsPerCue { get; init; }

    /// <summary>
    /// A null, 0 or negative value turns splitting off; for example 14 gives true and 0 gives
    /// false.
    /// </summary>
    public bool PerformsSplit => MaxCharsPerCue is > 0;
}
