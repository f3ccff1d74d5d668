using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// Local transcription: ffmpeg extracts the video's first audio track as 16 kHz mono float PCM,
/// then a child worker process transcribes it and reports segments as JSON lines.
/// </summary>
public sealed class LocalTranscriber(FfmpegPaths ffmpeg)
{
    /// <summary>Bundle root in a release; tests point this at the built backend.</summary>
    public static string VadPath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "localai", "silero_vad.onnx");

    /// <summary>CrispASR engine root in a release; tests point this at the built library dir.</summary>
    public static string CrispAsrDir { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "crispasr");

    /// <summary>The Silero VAD model inside the CrispASR engine directory.</summary>
    public static string CrispAsrVadPath => Path.Combine(CrispAsrDir, "ggml-silero-v6.2.0.bin");

    /// <summary>The worker, spawned as a child process. When unset, transcription fails with
    /// "worker not configured".</summary>
    public static Func<IReadOnlyList<string>, ProcessStartInfo>? WorkerStartInfo { get; set; }

    // One pass at a time, shared across instances; a static semaphore is the gate.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>True while another pass holds the gate.</summary>
    public static bool IsBusy => Gate.CurrentCount == 0;

    /// <summary>Diagnostic log; not shown to users.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>
    /// The Chinese script variant ("zh-TW" for Traditional) that Chinese and Cantonese text is
    /// converted to; null leaves the text as the model produced it.
    /// </summary>
    public string? ZhVariant { get; init; }

    public async Task<TranscribeOutcome> TranscribeVideoAsync(
        string videoPath, LocalModelId model, string language,
        Action<TranscribeProgress>? progress, CancellationToken ct)
    {
        // Gates that don't need the worker: the UI disables the click too, this is for callers.
        if (LocalModels.UnavailableReason(model) is { } reason)
            return new TranscribeOutcome.Failed(reason);
        // The download check comes after the availability check, so an unavailable model reports
        // its own reason rather than "not downloaded".
        if (!LocalModels.IsDownloaded(model))
            return new TranscribeOutcome.Failed(
                Loc.Lf("「{0}」还没下载", LocalModels.DisplayName(model)));
        if (WorkerStartInfo is null)
            return new TranscribeOutcome.Failed(Loc.L("生成失败"), Detail: "worker not configured");

        // A second task queues on the gate; say so, or its bar sits at 0% looking like a hang.
        if (IsBusy)
            progress?.Invoke(new TranscribeProgress("queued"));
        try
        {
            await Gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The gate was never acquired on this path, so this return has to stay outside the
            // try/finally below, which releases it.
            return new TranscribeOutcome.Cancelled();
        }

        // Each pass gets a fresh GUID directory, so files left by an earlier pass that died before
        // Cleanup can't collide with this one.
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        var sw = Stopwatch.StartNew();
        try
        {
            Directory.CreateDirectory(dir);

            // ffmpeg pulls the audio out as 16 kHz mono float32 PCM.
            progress?.Invoke(new TranscribeProgress("extractingAudio"));
            var audio = Path.Combine(dir, "audio.f32");
            var extractFail = await ExtractAsync(videoPath, audio, ct).ConfigureAwait(false);
            // Cancelled during ffmpeg: flowing on would start a whole model run we then throw away.
            if (ct.IsCancellationRequested) return new TranscribeOutcome.Cancelled();
            if (extractFail is not null)
                return extractFail;
            // Audio length comes from the file size. At 16000 samples per second × 4 bytes per
            // float32 sample in mono, that is 64000 bytes per second, so a 3,200,000-byte file is
            // 50.0 s.
            Log?.Invoke($"transcribe {Path.GetFileName(videoPath)}: audio " +
                        $"{new FileInfo(audio).Length / 64000.0:0.0}s extracted in " +
                        $"{sw.Elapsed.TotalSeconds:0.0}s, model {LocalModels.Key(model)}, lang {language}");

            // The setting is read once per pass, so the first run uses one consistent value even
            // if it changes mid-pass.
            var forceCpu = LocalAIBackend.ForceCpu;
            var run = await RunWorkerAsync(dir, audio, model, language, forceCpu, progress, ct).ConfigureAwait(false);

            // A crashed GPU run is rerun on CPU, but only in AUTO mode - GPU-only must fail.
            if (run is WorkerRun.Crashed crashed
                && LocalAIBackend.GpuMode == LocalAIGpuMode.Auto
                && !ct.IsCancellationRequested
                && LocalModels.Engine(model) is "whisper" or "qwen3")
            {
                Log?.Invoke($"transcribe: GPU run failed ({crashed.Detail}), retrying on CPU");
                // With forceCpu true, the job's GpuOnly is always false, so the retry can't itself
                // be held to GPU-only.
                run = await RunWorkerAsync(dir, audio, model, language, forceCpu: true, progress, ct).ConfigureAwait(false);
            }

            switch (run)
            {
                case WorkerRun.Cancelled:
                    return new TranscribeOutcome.Cancelled();
                case WorkerRun.Crashed c:
                    return new TranscribeOutcome.Failed(
                        Loc.L("识别没能完成，请再试一次；一直不行可以换一个模型。"), Detail: c.Detail);
            }

            // This cast is safe because the switch above has already returned for Cancelled and
            // Crashed.
            var ok = (WorkerRun.Finished)run;
            // Each segment is normalized with its own language, falling back to the language the
            // worker reported at "done". End is clamped so it is never before Start, and segments
            // left empty after trimming are dropped.
            var segments = ok.Segments
                .Select(s => s with { Text = Normalize(s.Text, s.Language ?? ok.Language), End = Math.Max(s.Start, s.End) })
                .Where(s => s.Text.Length > 0)
                .ToList();
            Log?.Invoke($"transcribe {Path.GetFileName(videoPath)}: {segments.Count} segments, lang {ok.Language}, " +
                        $"runtime {ok.Runtime}, total {sw.Elapsed.TotalSeconds:0.0}s");
            if (segments.Count == 0)
                return new TranscribeOutcome.Failed(Loc.L("没有识别到有效语音，请确认视频里有清晰的人声"));
            return new TranscribeOutcome.Succeeded(segments, LocalModels.TranscribeModel(model), ok.Language);
        }
        finally
        {
            // The gate is released before the scratch directory is deleted, so a queued pass can
            // start while this one's files are still being removed. Its own directory has a
            // different name.
            Gate.Release();
            Cleanup(dir);
        }
    }

    /// <summary>
    /// One worker round trip: write the job to a file, spawn the process, pump its stdout into
    /// progress and the segment list. GPU failures come back as crashes so the caller can retry.
    /// </summary>
    private async Task<WorkerRun> RunWorkerAsync(
        string dir, string audio, LocalModelId model, string language, bool forceCpu,
        Action<TranscribeProgress>? progress, CancellationToken ct)
    {
        // Index 0 is always the model file. Index 1 is the tokens file for SenseVoice or the
        // aligner for Qwen3Asr, and it is read only for those two models.
        var files = LocalModels.Files(model);
        var job = new TranscribeJob
        {
            Engine = LocalModels.Engine(model),
            ModelPath = LocalModels.LocalPath(model, files[0]),
            TokensPath =
                model == LocalModelId.SenseVoice ? LocalModels.LocalPath(model, files[1])
                : null,
            VadPath = model switch
            {
                LocalModelId.SenseVoice => VadPath,
                LocalModelId.Qwen3Asr => CrispAsrVadPath,
                _ => null,
            },
            AlignerPath = model == LocalModelId.Qwen3Asr
                ? LocalModels.LocalPath(model, files[1])
                : null,
            CrispAsrDir = model == LocalModelId.Qwen3Asr ? CrispAsrDir : null,
            AudioPath = audio,
            Language = language,
            ForceCpu = forceCpu,
            GpuOnly = !forceCpu && LocalAIBackend.GpuMode == LocalAIGpuMode.Gpu,
            Greedy = LocalModels.UsesGreedyDecoding(model),
        };
        // The CPU retry writes its own job file, so the GPU job file is never overwritten.
        var jobPath = Path.Combine(dir, forceCpu ? "job-cpu.json" : "job.json");
        await File.WriteAllTextAsync(jobPath, JsonSerializer.Serialize(job, WorkerMessage.Json), ct).ConfigureAwait(false);

        // Say "loading" rather than jumping from extracting to transcribing.
        progress?.Invoke(new TranscribeProgress("loadingModel"));

        var startInfo = WorkerStartInfo!(["--localai-worker", jobPath]);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
        startInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;

        // Both pipes matter: unread stdout fills the buffer and stalls the run silently; unread
        // stderr fills it when a model logs.
        var live = LiveTranscript.Current;
        live?.Restart();
        var segments = new List<BreezeWhisperContract.Segment>();
        // These locals are captured and assigned by the output handler, then read after the worker
        // exits.
        string? doneLanguage = null, runtime = null, error = null;
        var done = false;
        var stdoutClosed = new TaskCompletionSource();
        var stderrClosed = new TaskCompletionSource();
        // Kept for a crash report - the worker's own startup error is the actionable part.
        var stderrTail = new Queue<string>();
        using var worker = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        worker.OutputDataReceived += (_, e) =>
        {
            // A null line means the stream has closed. That completes the source the post-exit
            // wait depends on.
            if (e.Data is null) { stdoutClosed.TrySetResult(); return; }
            var message = WorkerMessage.Parse(e.Data);
            if (message is null) return;
            switch (message.Type)
            {
                case "loaded":
                    runtime = message.Runtime;
                    // "loaded" is the first point where a determinate 0% makes sense; earlier
                    // phases show only their text.
                    progress?.Invoke(new TranscribeProgress("transcribing", 0));
                    break;
                case "progress":
                    // The worker's own %, clamped: a reported 101 would make the UI's phase check
                    // (Value < 1) flip off and go indeterminate on a nearly finished pass.
                    progress?.Invoke(
                        new TranscribeProgress("transcribing", Math.Clamp(message.Value ?? 0, 0, 1)));
                    break;
                case "segment":
                    // Output events arrive on a thread other than the awaiting method, so
                    // additions to the list are locked.
                    lock (segments)
                        segments.Add(new BreezeWhisperContract.Segment
                        {
                            Start = message.Start ?? 0,
                            End = message.End ?? 0,
                            Text = message.Text ?? "",
                            Language = message.Language,
                        });
                    // The live view gets only the segment's own language, because the overall
                    // language is not known until "done". Text without a language is shown
                    // unconverted here.
                    live?.Add(
                        message.Start ?? 0, message.End ?? 0,
                        Normalize(message.Text ?? "", message.Language));
                    break;
                case "done":
                    doneLanguage = message.Language;
                    done = true;
                    break;
                case "error":
                    error = message.Message;
                    break;
            }
        };
        worker.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) { stderrClosed.TrySetResult(); return; }
            Log?.Invoke("worker: " + e.Data);
            lock (stderrTail)
            {
                stderrTail.Enqueue(e.Data);
                // Only the last six stderr lines are kept for the crash detail.
                if (stderrTail.Count > 6) stderrTail.Dequeue();
            }
        };

        try
        {
            worker.Start();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // A start failure is reported as a crash, so in Auto mode a failed GPU start also gets
            // the CPU retry.
            return new WorkerRun.Crashed("start failed: " + e.Message);
        }

        // The Job is the only lifetime the worker has: a crashed host would otherwise leave a
        // model still holding a multi-GB GPU session.
        ChildProcessJob.TryAssign(worker);

        worker.BeginOutputReadLine();
        worker.BeginErrorReadLine();
        try
        {
            // When ct fires, WaitForExitAsync throws. The catch below then kills the worker
            // instead of waiting for it.
            await worker.WaitForExitAsync(ct).ConfigureAwait(false);
            // Exit can beat the final stdout event. Five pipe-close seconds, then proceed - never hang on it.
            try { await Task.WhenAll(stdoutClosed.Task, stderrClosed.Task).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The whole process tree is killed so that any helper the worker spawned goes too.
            // Kill errors on an already-exited process are ignored.
            try { worker.Kill(entireProcessTree: true); } catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
            Log?.Invoke("transcribe: cancelled, worker killed");
            return new WorkerRun.Cancelled();
        }

        // ExitCode is read only after WaitForExitAsync has completed without cancellation, so the
        // process has exited.
        var code = worker.ExitCode;
        Log?.Invoke($"worker exit {code} (cpu={forceCpu}, runtime={runtime}, segments={segments.Count}, done={done})");
        // Success needs both the "done" message and exit code 0. A "done" followed by a nonzero
        // exit is still treated as a crash.
        if (done && code == 0)
            return new WorkerRun.Finished(segments, doneLanguage, runtime);
        string tail;
        lock (stderrTail) tail = string.Join("\n", stderrTail);
        return new WorkerRun.Crashed($"exit code {code}" + (error is null ? "" : $": {error}")
                                     + (tail.Length > 0 ? "\n" + tail : ""));
    }

    /// <summary>
    /// Trims the text and, for Chinese or Cantonese, converts it to the configured script variant.
    /// </summary>
    private string Normalize(string text, string? language)
    {
        var trimmed = text.Trim();
        // A null language, or any language other than zh/yue, leaves the text trimmed but
        // unconverted.
        if (ZhVariant is null || language is not ("zh" or "yue")) return trimmed;
        // Any ZhVariant other than "zh-TW" means Simplified. If the conversion returns null, the
        // trimmed text is kept.
        return ChineseScriptConversion.Convert(trimmed,
            ZhVariant == "zh-TW" ? ChineseScriptConversion.Direction.SimplifiedToTraditional
                : ChineseScriptConversion.Direction.TraditionalToSimplified) ?? trimmed;
    }

    // Extracts the first audio track as 16 kHz mono float32 PCM.
    // Returns null on success or cancellation, the failure outcome otherwise.
    private async Task<TranscribeOutcome.Failed?> ExtractAsync(string source, string destination, CancellationToken ct)
    {
        string[] args =
        [
            "-hide_banner", "-nostdin", "-y",
            "-i", source, "-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", "1", "-ar", "16000",
            "-f", "f32le", "-acodec", "pcm_f32le", destination,
        ];
        // ffmpeg is assigned to the same job as the worker, so it doesn't outlive a crashed host
        // either.
        var result = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, cancellationToken: ct, onStarted: p => ChildProcessJob.TryAssign(p))
            .ConfigureAwait(false);

        if (result.WasCancelled)
            return null;
        // Success needs exit code 0 and at least 0.1 s of audio: 16000 samples × 4 bytes × 0.1 =
        // 6400 bytes. A smaller or missing file counts as failure.
        if (result.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length >= 16000L * 4 * 0.1)
            return null;

        var noStream = result.StdErrLines.Any(l =>
            l.Contains("matches no streams", StringComparison.OrdinalIgnoreCase)
            || l.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase));
        // A clean ffmpeg exit that still left under 0.1 s of audio is reported as "no audio
        // track", the same as ffmpeg saying no stream matched.
        if (result.ExitCode == 0 || noStream)
            return new TranscribeOutcome.Failed(Loc.L("这个视频没有音轨，没有可识别的声音。"));

        return new TranscribeOutcome.Failed(
            Loc.L("音频抽取失败，识别没有开始。"),
            Detail: string.Join("\n", result.StdErrLines.TakeLast(8)));
    }

    private static void Cleanup(string dir)
    {
        try
        {
            var full = Path.GetFullPath(dir);
            // Scratch only: a directory outside TempRoot must never reach recursive deletion.
            if (!full.StartsWith(Path.GetFullPath(TempRoot) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return;
            // IO and permission errors are swallowed, so a file still held open never turns a
            // finished pass into a failure.
            if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Scratch area for the extracted audio and job files.</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "Galvilia", "localai");

    /// <summary>
    /// Unknown phase names fall back to the generic "processing" text instead of throwing.
    /// </summary>
    public static string PhaseText(string phase) => phase switch
    {
        "extractingAudio" => Loc.L("正在抽取音频…"),
        "queued" => Loc.L("排队中：正在处理另一个识别任务…"),
        "loadingModel" => Loc.L("正在加载模型…"),
        "transcribing" => Loc.L("正在转写…"),
        _ => Loc.L("正在处理…"),
    };

    // ---- one worker round trip, split out so a GPU failure can rerun on CPU -----------------

    private abstract record WorkerRun
    {
        public sealed record Finished(List<BreezeWhisperContract.Segment> Segments, string? Language, string? Runtime) : WorkerRun;
        public sealed record Crashed(string Detail) : WorkerRun;
        public sealed record Cancelled : WorkerRun;
    }

    /// <summary>Whisper's own list, minus "translate" (that is a task, not a language here).</summary>
    public static IReadOnlyList<string> WhisperLanguages { get; } =
        ["auto", "zh", "yue", "en", "ja", "ko", "fr", "de", "es", "it", "pt", "ru", "ar",
         "hi", "th", "vi", "id", "ms", "tr", "pl", "nl", "sv", "da", "no", "fi", "cs",
         "ro", "hu", "el", "he", "uk", "bg", "fa", "bn", "ta", "ur", "sw", "af", "ca", "hr",
         "sk", "sr", "lt", "lv", "lo", "my"];

    /// <summary>
    /// Any model other than SenseVoice and Qwen3Asr is offered the Whisper language list.
    /// </summary>
    public static IReadOnlyList<string> LanguagesFor(LocalModelId model) => model switch
    {
        LocalModelId.SenseVoice => SenseVoiceEngine.SupportedLanguages,
        LocalModelId.Qwen3Asr => CrispAsrEngine.SupportedLanguages,
        _ => WhisperLanguages,
    };
}
