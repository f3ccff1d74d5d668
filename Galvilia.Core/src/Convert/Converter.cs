/*
 * Turns a conversion request into one or more ffmpeg runs and reports a single outcome, along with
 * a log file of everything that happened. RunAsync checks the request, builds a remux,
 * subtitle-mux, subtitle-burn or re-encode plan, and picks an ordered chain of encoder candidates.
 * It also writes the subtitle and watermark sidecar files. RunAttemptsAsync tries each candidate
 * in turn, writing into a partial file that is then checked by ValidateAsync and CheckOutput. Only
 * a passing partial is moved to a unique final path. Both methods share one StringBuilder log and
 * one list of notes, and every exit path writes that log to disk through WriteLog.
 */
using System.Text;
using System.Diagnostics;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// Stateless between calls apart from the two values given to the constructor, so one instance can
/// serve many requests; all per-job state lives in RunAsync's locals.
/// </summary>
public sealed class Converter
{
    /// <summary>
    /// Supplies the bundled ffmpeg executable used for every run unless an external x264 build is
    /// chosen, and the paths MediaProbe uses to read back the output.
    /// </summary>
    private readonly FfmpegPaths paths;
    /// <summary>
    /// Folder for the per-job log files; WriteLog creates it on demand, so it need not exist yet.
    /// </summary>
    private readonly string logDirectory;

    public Converter(FfmpegPaths paths, string logDirectory)
    {
        this.paths = paths;
        this.logDirectory = logDirectory;
    }

    public async Task<ConvertOutcome> RunAsync(
        ConvertRequest req,
        EncoderProbeResult encoders,
        IProgress<ConvertProgress>? progress = null,
        CancellationToken ct = default,
        Action<Process>? onProcessStarted = null)
    {
        var notes = new List<LocText>();
        var log = new StringBuilder();
        // The timestamp goes down to milliseconds so that jobs started back to back get separate
        // log names. Nothing is written to this path until an outcome is produced.
        var logPath = Path.Combine(logDirectory, $"convert-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");

        log.AppendLine($"source: {req.Source.Path}");
        log.AppendLine($"preset: {req.Preset.Id} ({req.Preset.Name})");
        var burn = req.SubtitleBurn;
        if (burn is not null)
            log.AppendLine($"subtitle burn: container={burn.Container} maxHeight={burn.MaxHeight?.ToString() ?? "original"} " +
                           $"video={burn.VideoBitrateMode}/{burn.VideoCustomKbps} audio={burn.AudioBitrateMode}/{burn.AudioCustomKbps} " +
                           $"cues={burn.CueCount} style={burn.StyleSummary}");
        var mux = req.SubtitleMux;
        if (mux is not null)
            log.AppendLine($"subtitle mux: container={mux.Container} cues={mux.CueCount}");
        if (req.Trim is { } trim)
            log.AppendLine($"trim: requestedStart={trim.RequestedStart:0.000###} keyframeStart={trim.Start:0.000###} end={trim.End:0.000###} " +
                           $"drift={trim.DriftSeconds:0.000} sourceStartTime={req.Source.StartTime:0.000###}");

        // These checks run in a fixed order and return at the first failure. Every Fail call
        // writes the log, so even a rejected request leaves a log behind.
        if (!Directory.Exists(req.OutputDirectory))
            return Fail(ConvertErrorKind.InvalidRequest, LocText.Fixed(req.OutputDirectory), message: LocText.Of(() => Loc.L("输出目录不存在。")));
        if (req.Preset.Mode == ConvertMode.AudioOnly && !req.Source.HasAudio)
            return Fail(ConvertErrorKind.NoStreams, message: LocText.Of(() => Loc.L("这个文件没有音轨，无法导出音频。")));
        // The audio plan is built here only to test BlockedReason; the message lambda builds it
        // again, so the text is produced when the LocText is evaluated rather than being captured
        // now.
        if (req.Preset.Mode == ConvertMode.AudioOnly &&
            AudioExtract.Plan(req.Source, req.Preset).BlockedReason is not null)
            return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() => Loc.Lf("{0}。", AudioExtract.Plan(req.Source, req.Preset).BlockedReason)));
        if (req.Preset.Mode == ConvertMode.Reencode && !req.Source.HasVideo)
            return Fail(ConvertErrorKind.NoStreams, message: LocText.Of(() => Loc.L("这个文件没有视频画面，无法按视频预设转换。请改用「只要音频」。")));
        // Trimming is only supported for remux, so a trim on any other mode is rejected before any
        // plan is built.
        if (req.Trim is not null && req.Preset.Mode != ConvertMode.Remux)
            return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() => Loc.L("只导出一段只能在「无损直通」下使用。")));
        if (req.Trim is { } tr && tr.OutputDuration <= 0)
            return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() => Loc.L("终点必须晚于起点。")));

        int videoKbps = 0;
        long estimatedBytes = 0;
        RemuxPlan? remux = null;
        SubtitleBurnPlan? burnPlan = null;
        SubtitleMuxPlan? muxPlan = null;
        IReadOnlyList<EncoderCandidate> chain;
        var subMuxJob = req.SubtitleMux;
        // A subtitle mux takes precedence: when both mux and burn are set, the burn job is ignored
        // for planning and encoder selection.
        var burnJob = subMuxJob is not null ? null : req.SubtitleBurn;
        if (subMuxJob is not null)
        {
            muxPlan = SubtitleMuxPlan.Create(req.Source, subMuxJob.Container);
            log.AppendLine($"mux plan: container={muxPlan.Container} subtitleCodec={muxPlan.SubtitleCodec} streams=[{string.Join(',', muxPlan.CopiedStreams.Select(s => s.Index))}]");
            if (!muxPlan.IsCompatible)
                return Fail(ConvertErrorKind.ContainerIncompatible, message: LocText.Of(() => SubtitleMuxPlan.Create(req.Source, subMuxJob.Container).BlockedReason ?? ""));
            if (muxPlan.PlaybackNote is not null) notes.Add(LocText.Of(() => SubtitleMuxPlan.Create(req.Source, subMuxJob.Container).PlaybackNote ?? ""));
            // A one-element placeholder chain, so the attempt loop runs exactly once. Its null
            // entry is why RunAttemptsAsync reads enc with ?. wherever no encoder is involved.
            chain = [null!];
        }
        else if (burnJob is not null)
        {
            if (!req.Source.HasVideo)
                return Fail(ConvertErrorKind.NoStreams, message: LocText.Of(() => Loc.L("这个文件没有视频画面，无法烧录字幕。")));
            burnPlan = SubtitleBurnPlan.Create(req.Source, burnJob);
            var enc = burnJob.Encoding;
            log.AppendLine($"burn plan: outputHeight={burnPlan.OutputHeight} scales={burnPlan.Scales} videoKbps={burnPlan.VideoKbps} audioKbps={burnPlan.AudioKbps} " +
                           $"encoding={enc.Kind}/{enc.RateControl} crf={enc.Crf} preset={enc.Preset} external={enc.ExternalFfmpeg ?? "-"} " +
                           $"range={(burnJob.TimeRange is { } range ? $"{range.Start:0.###}-{range.End:0.###}" : "full")} rotation={burnJob.Rotation} " +
                           $"watermark={(burnJob.Watermark is { } mark ? (mark.IsImage ? "image:" + mark.ImagePath : "text") + $"/{mark.Position}/{mark.SizePercent}%/{mark.OpacityPercent}%" : "none")}");
            // Checks for a missing watermark image before any encoder work, so the user gets a
            // specific message instead of an ffmpeg failure.
            if (burnJob.Watermark is { IsImage: true } wm && !File.Exists(wm.ImagePath))
                return Fail(ConvertErrorKind.InvalidRequest, LocText.Fixed(wm.ImagePath),
                    message: LocText.Of(() => Loc.L("找不到水印图片，可能已被移动或删除。")));
            if (burnJob.TimeRange is { } burnTime && burnTime.Duration <= 0)
                return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() => Loc.L("结束时间必须晚于开始时间。")));
            switch (enc.Kind)
            {
                case BurnEncoderKind.X264:
                    // The x264 option needs an ffmpeg build that the user supplies. Its path must
                    // exist now; later, RunAttemptsAsync runs that executable in place of the
                    // bundled one.
                    if (enc.ExternalFfmpeg is not { } ext || !File.Exists(ext))
                        return Fail(ConvertErrorKind.NoUsableEncoder, LocText.Fixed(enc.ExternalFfmpeg ?? ""), message: LocText.Of(() => Loc.L("找不到可用的 x264 编码器。可选功能需要你自行安装 FFmpeg（第三方，GPL），下载地址请自行到官网获取。")));
                    chain = [new EncoderCandidate("libx264", "x264", false)];
                    break;
                case BurnEncoderKind.Cpu:
                    // The CPU option only accepts libopenh264, and only if the probe found that it
                    // works. Other software H.264 candidates are not considered here.
                    var sw = EncoderProbe.Candidates(VideoCodec.H264).FirstOrDefault(c => c.FfmpegName == "libopenh264" && encoders.Works(c.FfmpegName));
                    if (sw is null)
                        return Fail(ConvertErrorKind.NoUsableEncoder, LocText.Fixed(string.Join('\n', encoders.Entries.Select(static e => $"{e.FfmpegName}: {e.FailureSummary}"))));
                    chain = [sw];
                    break;
                default:
                    // Any other burn kind uses every usable H.264 encoder in probe order, so a
                    // failure of the first candidate can fall back to the next.
                    var list = EncoderProbe.Usable(VideoCodec.H264, encoders);
                    if (list.Count == 0)
                        return Fail(ConvertErrorKind.NoUsableEncoder, LocText.Fixed(string.Join('\n', encoders.Entries.Select(static e => $"{e.FfmpegName}: {e.FailureSummary}"))));
                    chain = list;
                    break;
            }
        }
        else if (req.Preset.Mode == ConvertMode.Remux)
        {
            // The remux plan decides which source streams are copied into the target container;
            // IsCompatible false means at least one selected stream cannot go into it.
            remux = RemuxPlanner.Plan(req.Source, req.Preset.RemuxContainer, req.Preset.RemuxAudioPolicy, req.Preset.RemuxExcludedAudio);
            log.AppendLine($"remux: container={remux.Container} audioPolicy={req.Preset.RemuxAudioPolicy} streams=[{string.Join(',', remux.StreamIndices)}]");
            if (!remux.IsCompatible)
                return Fail(ConvertErrorKind.ContainerIncompatible, message: LocText.Of(() =>
                    RemuxPlanner.Plan(req.Source, req.Preset.RemuxContainer, req.Preset.RemuxAudioPolicy, req.Preset.RemuxExcludedAudio).BlockedReason ?? ""));
            chain = [null!];
        }
        else
        {
            // Audio-only and re-encode presets start with the placeholder. Re-encode replaces it
            // just below, while audio-only keeps the null encoder and lets ConvertArguments choose
            // the audio codec.
            chain = [null!];
        }

        // Plain video presets (no burn, no mux) replace the placeholder chain with every usable
        // encoder for the preset codec, in the probe's order, which becomes the fallback order.
        if (req.Preset.Mode == ConvertMode.Reencode && burnPlan is null && muxPlan is null)
        {
            // The size estimate supplies the video bitrate passed to ConvertArguments.Build. It
            // also supplies the estimated bytes that CapOvershootNote later compares against the
            // real output.
            var estimate = CompressionEstimator.ForPreset(req.Preset, req.Source.FileSize, req.Source.DurationSeconds, req.Source.Height);
            if (estimate.BlockedReason is not null)
                return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() =>
                    CompressionEstimator.ForPreset(req.Preset, req.Source.FileSize, req.Source.DurationSeconds, req.Source.Height).BlockedReason ?? ""));
            videoKbps = estimate.VideoKbps;
            estimatedBytes = estimate.EstimatedBytes;

            var usable = EncoderProbe.Usable(req.Preset.VideoCodec, encoders);
            if (usable.Count == 0)
                return Fail(ConvertErrorKind.NoUsableEncoder, LocText.Fixed(string.Join('\n', encoders.Entries.Select(static e => $"{e.FfmpegName}: {e.FailureSummary}"))));
            chain = usable;
        }

        // 输出名：别名 > 目标容器派生 > 保持源后缀（mux 时以目标容器为准）
        var baseName = req.OutputBaseName ?? Path.GetFileNameWithoutExtension(req.Source.Path);
        // Extension precedence: an explicit override first, then the mux container, then the burn
        // container, and only then the preset's choice for this source.
        var extension = req.OutputExtension ?? req.SubtitleMux?.Container ?? req.SubtitleBurn?.Container ?? req.Preset.OutputExtensionFor(req.Source);
        var finalPath = OutputNaming.UniquePath(req.OutputDirectory, baseName, extension);
        // Full paths are compared case-insensitively so that a relative or differently-cased
        // output path cannot resolve to the source and overwrite it.
        if (string.Equals(Path.GetFullPath(finalPath), Path.GetFullPath(req.Source.Path), StringComparison.OrdinalIgnoreCase))
            return Fail(ConvertErrorKind.InvalidRequest, message: LocText.Of(() => Loc.L("输出路径不能和源文件相同。")));

        // ffmpeg writes only to this partial path, and the final name is taken only after
        // validation passes. A failed or cancelled run therefore never leaves a half-written file
        // under the final name.
        var partial = OutputNaming.PartialPathFor(finalPath);
        string? sidecar = null;
        string? watermarkSidecar = null;
        try
        {
            // The burn subtitles and the watermark are separate ASS files, and both are handed to
            // the burn arguments. A mux writes an SRT sidecar into the same sidecar variable.
            if (req.SubtitleBurn is { } burnSub) sidecar = WriteSidecar("burn", "ass", burnSub.AssText, log);
            if (req.SubtitleBurn?.WatermarkAssText is { } wmAss) watermarkSidecar = WriteSidecar("watermark", "ass", wmAss, log);
            if (req.SubtitleMux is { } muxSub) sidecar = WriteSidecar("mux", "srt", muxSub.SrtText, log);
        }
        catch (Exception ex)
        {
            log.AppendLine(ex.ToString());
            if (sidecar is not null) TryDelete(sidecar);
            return Fail(ConvertErrorKind.AccessDenied, LocText.Fixed(ex.Message), message: LocText.Of(() => Loc.L("无法写入字幕临时文件。")));
        }

        // 两段式 x264：第一遍的统计文件放在临时目录（结束后一并删除 -0.log / -0.log.mbtree 及其 .temp）
        var passLog = req.SubtitleBurn?.Encoding.RateControl == BurnRateControl.TwoPass
            ? Path.Combine(SubtitleRasterizer.TempDir(), $"pass-{Guid.NewGuid():N}") : null;

        // The finally block removes the sidecars and the two-pass statistics files whatever the
        // outcome, including cancellation and exceptions from the attempts.
        try
        {
            return await RunAttemptsAsync(req, encoders, progress, ct, onProcessStarted, notes, log, logPath, Fail,
                chain, remux, burnPlan, muxPlan, sidecar, videoKbps, estimatedBytes, baseName, extension, finalPath, partial, watermarkSidecar, passLog);
        }
        finally
        {
            if (sidecar is not null) TryDelete(sidecar);
            if (watermarkSidecar is not null) TryDelete(watermarkSidecar);
            if (passLog is not null) foreach (var suf in new[] { "-0.log", "-0.log.mbtree", "-0.log.temp", "-0.log.mbtree.temp" })
                    TryDelete(passLog + suf);
        }

        // Local helper that captures log, logPath and notes, and is handed to RunAttemptsAsync as
        // a delegate. When no message is given, the user text comes from the classifier for the
        // error kind and exit code.
        ConvertOutcome Fail(ConvertErrorKind kind, LocText? detail = null, int exitCode = 0, string? encoder = null, LocText? message = null)
        {
            log.AppendLine($"RESULT: failed ({kind})");
            return new ConvertOutcome(ConvertStatus.Failed, null,
                message ?? LocText.Of(() => FfmpegErrorClassifier.UserMessage(kind, exitCode)),
                detail, WriteLog(logPath, log), encoder, notes) { ErrorKind = kind };
        }
    }

    /// <summary>
    /// Tries each encoder in the chain in order. Only an EncoderUnavailable failure with another
    /// candidate left moves on; cancellation, any other failure, a validation error or success
    /// returns at once.
    /// </summary>
    private async Task<ConvertOutcome> RunAttemptsAsync(
        ConvertRequest req,
        EncoderProbeResult encoders,
        IProgress<ConvertProgress>? progress,
        CancellationToken ct,
        Action<Process>? onProcessStarted,
        List<LocText> notes,
        StringBuilder log,
        string logPath,
        Func<ConvertErrorKind, LocText?, int, string?, LocText?, ConvertOutcome> fail,
        IReadOnlyList<EncoderCandidate> chain,
        RemuxPlan? remux,
        SubtitleBurnPlan? burn,
        SubtitleMuxPlan? mux,
        string? sidecar,
        int videoKbps,
        long estimatedBytes,
        string baseName,
        string extension,
        string finalPath,
        string partial,
        string? watermarkSidecar = null,
        string? passLog = null)
    {
        for (var attempt = 0; attempt < chain.Count; attempt++)
        {
            var enc = chain[attempt];
            // Two passes only apply to subtitle burns with a statistics path, which RunAsync sets
            // only for the TwoPass rate control.
            var twoPass = burn is not null && passLog is not null;
            // Argument selection mirrors the planning branches: mux, then burn, then plain presets
            // (remux null, covering audio-only and re-encode), and finally remux with the optional
            // trim. For a two-pass burn this is the second-pass command.
            var args = mux is not null ? mux.Arguments(req.Source, req.SubtitleMux!, sidecar!, partial)
                     : burn is not null ? burn.Arguments(req.Source, req.SubtitleBurn!, enc.FfmpegName, sidecar!, partial, watermarkSidecar, twoPass ? 2 : 0, passLog)
                     : remux is null ? ConvertArguments.Build(req.Preset, req.Source, enc?.FfmpegName ?? "", videoKbps, partial)
                     : ConvertArguments.BuildRemux(remux, req.Source, partial, req.Trim, req.Preset.FastStart);
            // The user-supplied ffmpeg is used only when the current candidate is libx264 and an
            // external path is set; every other run uses the bundled executable.
            var exe = enc?.FfmpegName == "libx264" && req.SubtitleBurn?.Encoding.ExternalFfmpeg is { } external ? external : paths.FfmpegExe;
            log.AppendLine();
            // The encoder label is "(audio)" for the null encoder of an audio-only preset and
            // "(copy)" for remux or mux. The exe is logged only when it differs from the bundled
            // one.
            log.AppendLine($"── attempt {attempt + 1}: encoder={enc?.FfmpegName ?? (remux is null && mux is null ? "(audio)" : "(copy)")}{(exe == paths.FfmpegExe ? "" : $" exe={exe}")}");

            ProcessResult result;
            try
            {
                // 两段式：先跑第一遍做统计，再跑真正的编码
                ProcessResult? pass1 = null;
                if (twoPass)
                {
                    // The first pass runs the same burn with pass number 1 and the shared
                    // statistics path, so the second pass can read the statistics it leaves there.
                    var p1Args = burn!.Arguments(req.Source, req.SubtitleBurn!, enc!.FfmpegName, sidecar!, partial, watermarkSidecar, 1, passLog);
                    log.AppendLine("ffmpeg " + string.Join(' ', p1Args.Select(static a => a.Contains(' ') ? $"\"{a}\"" : a)));
                    var p1 = new FfmpegProgressParser(ExpectedDuration(req));
                    // First-pass progress is halved to fill 0 to 0.5 of the bar, with IsEnd forced
                    // false so the UI does not treat the end of pass one as completion.
                    pass1 = await ProcessRunner.RunAsync(exe, p1Args,
                        line => { if (p1.Feed(line) is { } pp) progress?.Report(pp with { Fraction = pp.Fraction / 2, IsEnd = false }); },
                        ct, onStarted: onProcessStarted);
                }

                // A cancelled or failed first pass becomes the result directly, so the second pass
                // is skipped and the checks below handle it. In that case its stderr is logged
                // from the result.
                if (pass1 is not null && (pass1.WasCancelled || pass1.ExitCode != 0)) { result = pass1; }
                else
                {
                    // On success the first pass's stderr is logged here, before the second-pass
                    // command line, because the result below only holds the second pass's lines.
                    foreach (var line in pass1?.StdErrLines ?? []) log.AppendLine(line);
                    log.AppendLine("ffmpeg " + string.Join(' ', args.Select(static a => a.Contains(' ') ? $"\"{a}\"" : a)));
                    ConvertProgress? last = null;
                    var finalizing = false;
                    var parser = new FfmpegProgressParser(ExpectedDuration(req));
                    result = await ProcessRunner.RunAsync(exe, args, line =>
                    {
                        var p = parser.Feed(line);
                        if (p is null) return;
                        // The second pass maps into the upper half: a raw fraction of 0.4 is
                        // reported as 0.5 + 0.4 / 2 = 0.7.
                        var report = twoPass ? p with { Fraction = 0.5 + p.Fraction / 2.0 } : p;
                        // The finalizing flag is set from the stderr callback, so it is read and
                        // written through Volatile to make that write visible here. Later progress
                        // then stays marked as finalizing.
                        last = report with { Finalizing = Volatile.Read(ref finalizing) };
                        progress?.Report(last);
                    }, ct, onStarted: onProcessStarted,
                        // faststart 的第二遍重排期间没有常规进度输出——用 stderr 标记切换到收尾状态
                        onStdErrLine: line =>
                        {
                            if (!FastStart.IsSecondPassLine(line)) return;
                            Volatile.Write(ref finalizing, true);
                            log.AppendLine($"faststart second pass started at {DateTime.Now:HH:mm:ss.fff}");
                            // Re-sends the last known progress, or a zero progress if none has
                            // arrived yet, flagged as finalizing with no speed, so the UI shows a
                            // wrap-up state while the faststart rewrite produces no progress
                            // lines.
                            progress?.Report((last ?? new ConvertProgress(0, 0, null, false, false)) with
                            { Speed = null, IsEnd = false, Finalizing = true });
                        });
                }
            }
            catch (Exception ex)
            {
                // An exception here means ffmpeg could not be launched or awaited. The run stops
                // without trying further candidates.
                TryDelete(partial);
                log.AppendLine(ex.ToString());
                return fail(ConvertErrorKind.Unknown, LocText.Fixed(ex.Message), 0, enc?.FfmpegName, LocText.Of(() => Loc.L("无法启动 ffmpeg。")));
            }

            foreach (var line in result.StdErrLines) log.AppendLine(line);

            if (result.WasCancelled)
            {
                TryDelete(partial);
                log.AppendLine("RESULT: cancelled");
                return new ConvertOutcome(ConvertStatus.Cancelled, null, LocText.Of(() => Loc.L("已取消，未生成输出文件。")), null, WriteLog(logPath, log), enc?.FfmpegName, notes);
            }

            if (result.ExitCode != 0)
            {
                TryDelete(partial);
                // Only the classified kind decides whether to fall back; any other kind, or a
                // failure on the last candidate, ends the job with the last 20 stderr lines as
                // detail.
                var kind = FfmpegErrorClassifier.Classify(result.StdErrLines);
                if (kind == ConvertErrorKind.EncoderUnavailable && attempt < chain.Count - 1)
                {
                    // The names are copied into locals because the lambda runs later and the
                    // for-loop variable attempt is shared across iterations, so it would read a
                    // later value.
                    var failedName = enc!.FfmpegName; var nextName = chain[attempt + 1].FfmpegName;
                    notes.Add(LocText.Of(() => Loc.Lf("{0}无法使用，已改用{1}。", EncoderProbe.DisplayName(failedName), EncoderProbe.DisplayName(nextName))));
                    continue;
                }
                return fail(kind, LocText.Fixed(FfmpegErrorClassifier.Tail(result.StdErrLines, 20)), result.ExitCode, enc?.FfmpegName, null);
            }

            // 不允许静默部分成功：退出成功后再复核输出
            LocText? validationError;
            try
            {
                // A run that exits with code 0 is still not trusted until the output has been
                // probed. Cancellation during the probe counts as a user cancel, not a validation
                // failure.
                validationError = await ValidateAsync(partial, req, remux, burn, mux, ct);
            }
            catch (OperationCanceledException)
            {
                TryDelete(partial);
                log.AppendLine("RESULT: cancelled during validation");
                return new ConvertOutcome(ConvertStatus.Cancelled, null, LocText.Of(() => Loc.L("已取消，未生成输出文件。")), null, WriteLog(logPath, log), enc?.FfmpegName, notes);
            }
            log.AppendLine($"validation: {validationError?.ToString() ?? "ok"}");
            if (validationError is not null)
            {
                TryDelete(partial);
                return fail(ConvertErrorKind.OutputValidationFailed, validationError, 0, enc?.FfmpegName, null);
            }

            try
            {
                // Another file may have taken the final name during the run, so a new unique name
                // is picked. Names whose partial belongs to another job count as taken, while this
                // job's own partial does not.
                if (File.Exists(finalPath))
                    finalPath = OutputNaming.UniquePath(req.OutputDirectory, baseName, extension,
                        p => File.Exists(p) || (File.Exists(p + ".galvilia-partial") && p + ".galvilia-partial" != partial));
                // overwrite is false so a file appearing between the check and the move raises an
                // error, which is reported as AccessDenied, instead of being replaced.
                File.Move(partial, finalPath, overwrite: false);
            }
            catch (Exception ex)
            {
                TryDelete(partial);
                return fail(ConvertErrorKind.AccessDenied, LocText.Fixed(ex.Message), 0, enc?.FfmpegName, null);
            }

            // SafeLength returns 0 if the file cannot be read, and CapOvershootNote returns null
            // for 0 bytes, so an unreadable size adds no note.
            var outputBytes = SafeLength(finalPath);
            if (CapOvershootNote(req.Preset, outputBytes, enc, estimatedBytes) is not null)
                notes.Add(LocText.Of(() => CapOvershootNote(req.Preset, outputBytes, enc, estimatedBytes) ?? ""));
            log.AppendLine($"RESULT: ok → {finalPath}");
            return new ConvertOutcome(ConvertStatus.Succeeded, finalPath, null, null, WriteLog(logPath, log), enc?.FfmpegName, notes);
        }

        // Only reached when the chain is empty, since the last candidate always returns from
        // inside the loop.
        return fail(ConvertErrorKind.NoUsableEncoder, null, 0, null, null);
    }

    private async Task<LocText?> ValidateAsync(string file, ConvertRequest req, RemuxPlan? remux, SubtitleBurnPlan? burn, SubtitleMuxPlan? mux, CancellationToken ct)
    {
        // Missing or zero-byte output is rejected before probing, so ffprobe is never asked to
        // read an empty file.
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
            return LocText.Of(() => Loc.L("输出文件不存在或为空"));

        MediaInfo outInfo;
        try { outInfo = await MediaProbe.ProbeAsync(paths, file, ct); }
        catch (MediaProbeException ex) { return LocText.Lf("ffprobe 无法读取输出：{0}\n{1}", ex.Reason, ex.Detail); }

        // The check runs once to decide the result and again inside the lambda, so the message is
        // produced when the LocText is evaluated.
        var check = CheckOutput(req, remux, burn, mux, outInfo);
        return check is null ? null : LocText.Of(() => CheckOutput(req, remux, burn, mux, outInfo) ?? "");
    }

    /// <summary>
    /// Returns null when the output passes, else a localized reason. Each plan type uses its own
    /// validator, and only requests with no plan get the mode checks; every request then gets the
    /// duration check.
    /// </summary>
    private static string? CheckOutput(ConvertRequest req, RemuxPlan? remux, SubtitleBurnPlan? burn, SubtitleMuxPlan? mux, MediaInfo outInfo)
    {
        if (mux is not null)
        {
            if (mux.Validate(outInfo) is { } muxErr) return muxErr;
        }
        else if (burn is not null)
        {
            if (burn.Validate(req.Source, outInfo, req.SubtitleBurn?.Rotation ?? 0) is { } burnErr) return burnErr;
        }
        else if (remux is not null)
        {
            if (RemuxValidation.Check(remux, outInfo) is { } remuxErr) return remuxErr;
        }
        else
        {
            if (req.Preset.Mode == ConvertMode.Reencode)
            {
                if (!outInfo.HasVideo) return Loc.L("输出里没有视频流");
                // A preset target height must match the probed height exactly; there is no
                // tolerance for rounding.
                if (req.Preset.TargetHeight is { } targetHeight && outInfo.Height != targetHeight)
                    return Loc.Lf("输出高度 {0} 与目标 {1} 不符", outInfo.Height, targetHeight);
            }

            if (req.Source.HasAudio && !outInfo.HasAudio)
                return Loc.L("输出里缺少音频流");

            // 只要音频必须真落到指定编码
            if (req.Preset.Mode == ConvertMode.AudioOnly)
            {
                // With an audio track to extract, the first audio stream of the output must carry
                // the codec expected for the chosen format and track, compared case-insensitively.
                if (AudioExtract.Plan(req.Source, req.Preset).Track is { } t)
                {
                    var expectedCodec = AudioExtract.ExpectedCodec(req.Preset.AudioFormat, t);
                    var actualCodec = outInfo.AudioStreams.FirstOrDefault()?.CodecName;
                    if (!string.Equals(actualCodec, expectedCodec, StringComparison.OrdinalIgnoreCase))
                        return Loc.Lf("输出的音频编码是 {0}，应为 {1}", actualCodec ?? Loc.L("（无）"), expectedCodec);
                }
            }
        }

        var expected = ExpectedDuration(req);
        if (expected > 0)
        {
            var trimmed = req.Trim is not null || req.SubtitleBurn?.TimeRange is not null;
            // Clipped outputs get a tolerance of at least 0.5 s, full-length ones at least 1 s,
            // and either grows to 3% of the expected length. For example, 60 s untrimmed allows
            // 1.8 s, so 62 s fails, while a 10 s trim allows 0.5 s.
            var tolerance = trimmed ? Math.Max(0.5, expected * 0.03) : Math.Max(1.0, expected * 0.03);
            if (Math.Abs(outInfo.DurationSeconds - expected) > tolerance)
            {
                return trimmed
                    ? Loc.Lf("输出时长 {0:0.##}s 与应得的 {1:0.##}s（实际起点到终点）相差过大", outInfo.DurationSeconds, expected)
                    : Loc.Lf("输出时长 {0:0.##}s 与源 {1:0.##}s 相差过大", outInfo.DurationSeconds, expected);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the length the output should have, in seconds, used both for progress parsing and
    /// for the duration check. A value of 0 or less disables that check.
    /// </summary>
    public static double ExpectedDuration(ConvertRequest req)
    {
        // 字幕导出只切原时间轴上的那一段 → 输出时长就是该段时长（而不是整片）
        if (req.SubtitleBurn?.TimeRange is { } btr)
        {
            // The burn range is clipped to the source duration when known. For example, a 90 to
            // 200 range on a 120 s source gives 120 - 90 = 30.
            var bend = req.Source.DurationSeconds > 0 ? Math.Min(btr.End, req.Source.DurationSeconds) : btr.End;
            return Math.Max(0, bend - btr.Start);
        }
        // Trim start is the keyframe start, not the requested one. For a source with StartTime
        // 1.5, duration 100 and a trim from 20 to 200, the end clips to 101.5 and the result is
        // 81.5.
        var start = req.Trim?.Start ?? 0;
        if (req.Trim is null) return req.Source.DurationSeconds;
        var end = req.Source.DurationSeconds > 0 ? Math.Min(req.Trim.End, req.Source.StartTime + req.Source.DurationSeconds) : req.Trim.End;
        return Math.Max(0, end - start);
    }

    // 超目标体积的产物只报一句提示（不阻断）
    public static string? CapOvershootNote(ConvertPreset preset, long outputBytes, EncoderCandidate? encoder, long estimatedBytes = 0)
    {
        // Only re-encodes with a real byte count get a note. It never blocks the job; it only adds
        // to the outcome's notes.
        if (preset.Mode != ConvertMode.Reencode || outputBytes <= 0) return null;
        if (preset.TargetMode == ReencodeTargetMode.CapMB)
        {
            // CapMB is in mebibytes. A cap of 10 gives 10485760 bytes, and a 12 MiB output is
            // reported as 20% over.
            var cap = (long)(preset.CapMB * 1048576.0);
            if (cap <= 0 || outputBytes <= cap) return null;
            return Loc.Lf("成品 {0}，超过了设定的上限 {1}（多 {2:0.#}%）。", Format.FileSize(outputBytes), Format.FileSize(cap), (outputBytes - cap) * 100.0 / cap) + $"{Loc.L("可以把分辨率降一档再转一次。")}";
        }
        // Without a cap, a note appears only at 1.5 times the estimate or more. An estimate of 40
        // MB with a 60 MB output gives a note of about 1.5 times.
        if (estimatedBytes <= 0 || outputBytes < estimatedBytes * 1.5) return null;
        return Loc.Lf("成品 {0}，比预计的 {1} 大很多（约 {2:0.#} 倍）。", Format.FileSize(outputBytes), Format.FileSize(estimatedBytes), (double)outputBytes / estimatedBytes) + $"{Loc.L("可以把分辨率降一档再转一次。")}";
    }

    private static long SafeLength(string path) { try { return new FileInfo(path).Length; } catch (Exception) { return 0; } }

    /// <summary>
    /// Deletion failures are swallowed, so cleanup in finally blocks and failure paths can never
    /// replace the real outcome with an exception.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }

    // 把字幕/水印内容写成临时目录下的独立文件，供 ffmpeg 读取；日志里记下前 24 行
    private static string WriteSidecar(string kind, string extension, string content, StringBuilder log)
    {
        // A timestamp plus a GUID in the name keeps concurrent jobs from sharing a sidecar in the
        // shared temp directory.
        var path = Path.Combine(SubtitleRasterizer.TempDir(), $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.{extension}");
        // Written as UTF-8 without a byte-order mark, so the first line of the subtitle text
        // starts exactly as given.
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        log.AppendLine($"sidecar: {path} ({content.Length} chars)");
        foreach (var line in content.Split('\n').Take(24)) log.AppendLine("  | " + line.TrimEnd('\r'));
        return path;
    }

    /// <summary>
    /// Returns null when the log cannot be written, and outcomes then carry no log path; the
    /// conversion result itself is unaffected.
    /// </summary>
    private static string? WriteLog(string path, StringBuilder log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, log.ToString());
            return path;
        }
        catch (Exception) { return null; }
    }
}
