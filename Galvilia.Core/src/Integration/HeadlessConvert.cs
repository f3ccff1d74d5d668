using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Integration;

/// <summary>
/// Result of a headless conversion. The caller turns this into a process exit code and a message on stderr.
/// </summary>
public sealed record HeadlessResult(int ExitCode, string? OutputPath, string Message, string? Detail = null);

/// <summary>
/// Snapshot-and-exit delivery: a command-line request runs one conversion of the given file and returns a single
/// result.
///
/// Static-policy-only on purpose: no strategy presets, no folder scanning, no batch, no UI, no settings.
/// </summary>
public static class HeadlessConvert
{
    public const string CompressSuffix = "-compressed";
    public const string RemuxSuffix = "-breeze";

    /// <summary>Shown when a CLI conversion is asked of an install that has no active Pro access and whose trial is over.</summary>
    public static string LicenseRequiredMessage => Loc.L(
        "需要 Galvilia Pro：试用已结束且未激活，命令行转换不可用。请打开 Galvilia，在设置（Ctrl+,）的「会员与授权」里输入激活码。");

    /// <summary>
    /// The preset a CLI request names. Both presets carry the given fast-start flag, a fixed target (the requested
    /// container, or the requested ratio as MP4), and no strategy or analysis.
    /// </summary>
    public static ConvertPreset PresetFor(LaunchCommand.Headless cmd, bool fastStart)
    {
        if (cmd.Action == HeadlessAction.Remux)
        {
            return new ConvertPreset
            {
                Id = "cli.remux",
                Name = Loc.Lf("无损直通 → {0}", cmd.Container.ToUpperInvariant()),
                Mode = ConvertMode.Remux,
                RemuxContainer = cmd.Container,
                RemuxAudioPolicy = RemuxAudioPolicy.All,
                FastStart = fastStart,
            };
        }
        return new ConvertPreset
        {
            Id = "cli.compress",
            Name = Loc.Lf("压缩到原始体积的 {0}% → MP4", cmd.Percent),
            Mode = ConvertMode.Reencode,
            VideoCodec = VideoCodec.H264,
            TargetHeight = null,
            TargetMode = ReencodeTargetMode.Ratio,
            RatioPercent = cmd.Percent,
            ReencodeContainer = "mp4",
            FastStart = fastStart,
        };
    }

    /// <summary>
    /// Early gate for the cases the plans call blocked (remux with no compatible streams, re-encode of something with
    /// no video), surfaced before any conversion starts. Null = go.
    /// </summary>
    public static string? Precheck(MediaInfo info, ConvertPreset preset)
    {
        if (preset.Mode == ConvertMode.Remux)
        {
            var plan = RemuxPlanner.Plan(info, preset.RemuxContainer, preset.RemuxAudioPolicy);
            // A missing BlockedReason on an incompatible plan still yields a message, so only a
            // compatible plan returns null.
            return plan.IsCompatible ? null : plan.BlockedReason ?? Loc.L("与目标封装不兼容");
        }
        if (!info.HasVideo) return Loc.L("这个文件没有视频画面，压缩只处理视频");
        return CompressionEstimator.ForPreset(preset, info.FileSize, info.DurationSeconds, info.Height).BlockedReason;
    }

    public static async System.Threading.Tasks.Task<HeadlessResult> RunAsync(
        LaunchCommand.Headless cmd, HeadlessServices services, System.Threading.CancellationToken ct = default)
    {
        void Log(string m) => services.Log?.Invoke(m);
        Log($"cli start: {cmd.Action} file={cmd.File} percent={cmd.Percent} container={cmd.Container} out={cmd.OutputDirectory ?? "(beside source)"}");

        // Intake runs first so that unreadable or unsupported input gets exit code 4 before
        // licence or install checks.
        var intake = ExternalFileIntake.Classify(new[] { cmd.File }, Import.MediaFolderScanner.ReadableExtensions, allowDirectories: false);
        if (intake.Files.Count == 0)
            return Done(new HeadlessResult(4, null, ExternalFileIntake.RejectionMessage(intake) ?? Loc.L("文件无法处理")));
        // The licence check comes after intake but before any ffmpeg work. A bad file reports 4
        // even without Pro access, while a valid file without access reports 3.
        if (!services.HasProAccess())
            return Done(new HeadlessResult(3, null, LicenseRequiredMessage));
        var paths = services.Paths;
        if (paths is null)
            return Done(new HeadlessResult(6, null, Loc.L("程序文件不完整，请重新安装 Galvilia。")));

        var source = intake.Files[0];
        // The result is non-null because intake only yields file paths, which always have a parent
        // directory.
        var outputDir = cmd.OutputDirectory ?? Path.GetDirectoryName(source)!;
        // The output folder is created before probing so that an unwritable destination fails with
        // exit code 1 before any media work.
        try { Directory.CreateDirectory(outputDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return Done(new HeadlessResult(1, null, Loc.Lf("无法创建输出文件夹：{0}", outputDir), e.Message)); }

        MediaInfo info;
        try { info = await MediaProbe.ProbeAsync(paths, source, ct); }
        catch (OperationCanceledException) { return Done(new HeadlessResult(5, null, Loc.L("已取消"))); }
        catch (Exception e) { return Done(new HeadlessResult(4, null, Loc.L("读取媒体信息失败：这个文件可能已损坏或不是音视频文件。"), e.Message)); }

        var preset = PresetFor(cmd, services.FastStart);
        // This blocks before any output is created, so a plan that cannot run leaves nothing
        // behind and exits 4.
        if (Precheck(info, preset) is { } blocked)
            return Done(new HeadlessResult(4, null, blocked));

        EncoderProbeResult encoders;
        if (preset.Mode == ConvertMode.Reencode)
        {
            try { encoders = await services.Encoders(ct); }
            catch (OperationCanceledException) { return Done(new HeadlessResult(5, null, Loc.L("已取消"))); }
            catch (Exception e) { return Done(new HeadlessResult(6, null, Loc.L("编码器检测失败。"), e.Message)); }
        }
        else
        {
            // A remux never picks an encoder, so it gets an empty result instead of waiting on
            // encoder detection. This also means encoder detection failures can only give exit
            // code 6 for re-encodes.
            encoders = new EncoderProbeResult("remux", DateTime.UtcNow, new List<EncoderProbeEntry>());
        }

        // The suffix keeps the output name distinct from the source even when the output goes
        // beside it with the same extension. For example, clip.mp4 compressed becomes
        // clip-compressed.
        var request = new ConvertRequest(info, preset, outputDir) { OutputBaseName = Path.GetFileNameWithoutExtension(source) + (cmd.Action == HeadlessAction.Remux ? RemuxSuffix : CompressSuffix) };
        var lastReported = -1;
        // The handler runs inline on the reporting thread rather than through a captured context.
        // This matters headless, where there may be no context to post to, and it keeps
        // lastReported updates in report order.
        IProgress<ConvertProgress> progress = new InlineProgress<ConvertProgress>(p =>
        {
            // Throttle to 5% steps; always let the terminal report through.
            var pct = (int)Math.Floor(Math.Clamp(p.Fraction, 0d, 1d) * 100d);
            // Integer division buckets percentages into 5% bands, so only the first report in each
            // band passes. Reports of 0-4 go to band 0 and the initial -1 also divides to 0, so a
            // 0% report is dropped until the fraction reaches 5%. The end report always passes,
            // which guarantees that 100% arrives even after a repeated band.
            if (pct / 5 == lastReported / 5 && !p.IsEnd) return;
            lastReported = pct;
            services.Progress?.Invoke(pct / 100d);
        });

        ConvertOutcome outcome;
        try { outcome = await new Converter(paths, services.LogDirectory).RunAsync(request, encoders, progress, ct); }
        catch (OperationCanceledException) { return Done(new HeadlessResult(5, null, Loc.L("已取消"))); }

        // Exit codes: 0 is success, 1 is a failed write or conversion, 3 is missing licence, 4 is
        // unusable input, 5 is cancelled, and 6 is a broken install or failed encoder detection.
        return Done(outcome.Status switch
        {
            ConvertStatus.Succeeded => new HeadlessResult(0, outcome.OutputPath, Loc.L("完成：") + outcome.OutputPath),
            ConvertStatus.Cancelled => new HeadlessResult(5, null, Loc.L("已取消（没有留下半截文件）")),
            _ => new HeadlessResult(1, null, outcome.UserMessage?.ToString() ?? Loc.L("转换失败"),
                string.Join("\n", new[] { outcome.Detail?.ToString(), outcome.LogPath is null ? null : Loc.L("完整日志：") + outcome.LogPath }.Where(s => !string.IsNullOrEmpty(s)))),
        });

        HeadlessResult Done(HeadlessResult r) { Log($"cli done: exit={r.ExitCode} output={r.OutputPath ?? "-"} message={r.Message}"); return r; }
    }

    /// <summary>Report handler that runs synchronously on the thread that reports.</summary>
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
