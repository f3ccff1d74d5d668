using System.Diagnostics;
using System.Net.Http.Json;
using Galvilia.Core.About;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using Segment = Galvilia.Core.BreezeWhisper.BreezeWhisperContract.Segment;

namespace Galvilia.Core.BreezeWhisper;

/// <summary>
/// Talks to the BreezeWhisper companion's local service (contract v1) on 127.0.0.1.
///
/// Contract v1 paths: <c>GET v1/capability</c> → Capability; <c>POST v1/transcribe</c> (TranscribeRequest) →
/// JobSnapshot; <c>GET v1/jobs/{id}</c> → JobSnapshot; <c>POST v1/jobs/{id}/cancel</c>; <c>POST v1/translate</c>
/// (TranslateRequest) → TranslateResponse. The audio is handed over as a local file path: the service runs on
/// this machine.
/// </summary>
public sealed class BreezeWhisperClient : IDisposable
{
    /// <summary>The port the service listens on; tests point it at a stand-in.</summary>
    public static int Port { get; set; } = BreezeWhisperContract.DefaultPort;

    /// <summary>How long CheckCapabilityAsync waits for a companion it has just started.</summary>
    static readonly TimeSpan StartWait = TimeSpan.FromSeconds(60);
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Scratch area for the extracted audio the service reads.</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "Galvilia", "breezewhisper");

    readonly HttpClient http;
    readonly Action<string>? diag;

    public BreezeWhisperClient(Action<string>? diag = null)
    {
        this.diag = diag;
        // Loopback only: a system proxy must never see these requests.
        http = GalviliaHttp.Create(new SocketsHttpHandler { UseProxy = false }, true);
        http.BaseAddress = new Uri($"http://127.0.0.1:{Port}/");
        http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Asks the service what it can do. When nothing answers, the installed companion is started and waited for
    /// (about a minute); <paramref name="status"/> hears what is happening.
    /// </summary>
    public async Task<CapabilityResult> CheckCapabilityAsync(Action<string>? status, CancellationToken ct)
    {
        var install = OperatingSystem.IsWindows() ? BreezeWhisperDetector.Detect() : null;
        var answer = await CapabilityAsync(ct).ConfigureAwait(false);
        if (answer is null)
        {
            if (install is null) return new CapabilityResult(CapabilityOutcome.NotInstalled);
            diag?.Invoke($"no answer on port {Port}; starting {install.ExePath}");
            status?.Invoke(Loc.L("正在打开 BreezeWhisper，最多等一分钟…"));
            try
            {
                Process.Start(new ProcessStartInfo(install.ExePath) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return new CapabilityResult(CapabilityOutcome.Unreachable, null, install,
                    Loc.Lf("BreezeWhisper 没能打开：{0}", e.Message));
            }
            var waited = Stopwatch.StartNew();
            while (answer is null && waited.Elapsed < StartWait)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                answer = await CapabilityAsync(ct).ConfigureAwait(false);
            }
            if (answer is null) return new CapabilityResult(CapabilityOutcome.Unreachable, null, install);
        }

        var (code, capability) = answer.Value;
        diag?.Invoke($"capability: HTTP {code} app={capability?.App} versions=" +
                     string.Join(",", capability?.SupportedContractVersions ?? []));
        // A service without the v1 endpoint (404), or one that does not speak v1, is an older BreezeWhisper.
        if (capability is null || !capability.IsCompatible)
            return new CapabilityResult(CapabilityOutcome.Outdated, capability, install);
        return new CapabilityResult(CapabilityOutcome.Ok, capability, install);
    }

    /// <summary>The capability answer; null when nothing listens (or it does not answer in time).</summary>
    async Task<(int Status, BreezeWhisperContract.Capability? Capability)?> CapabilityAsync(CancellationToken ct)
    {
        try
        {
            var (code, body) = await SendAsync(HttpMethod.Get, "v1/capability", null, ShortTimeout, ct).ConfigureAwait(false);
            return (code, code == 200 ? BreezeWhisperContract.Deserialize<BreezeWhisperContract.Capability>(body) : null);
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException)
        {
            diag?.Invoke("capability: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Sends one translate request. The response is null when the body is not a contract reply (the caller
    /// reads the status then). Throws <see cref="HttpRequestException"/> when the service can't be reached and
    /// <see cref="TimeoutException"/> when it does not answer within <paramref name="timeout"/>.
    /// </summary>
    public async Task<(int Status, BreezeWhisperContract.TranslateResponse? Response, string Raw)> TranslateAsync(
        BreezeWhisperContract.TranslateRequest request, TimeSpan timeout, CancellationToken ct)
    {
        var (code, body) = await SendAsync(HttpMethod.Post, "v1/translate", request, timeout, ct).ConfigureAwait(false);
        diag?.Invoke($"translate {request.Texts.Count} line(s) → {request.TargetLanguage}: HTTP {code}");
        return (code, BreezeWhisperContract.Deserialize<BreezeWhisperContract.TranslateResponse>(body), body);
    }

    /// <summary>
    /// Extracts the video's first audio track with ffmpeg, hands its path to the service as a transcription job
    /// and polls the job until it ends. Phases: extractingAudio, then the service's own (queued, loadingModel,
    /// transcribing, …).
    /// </summary>
    public async Task<TranscribeOutcome> TranscribeVideoAsync(
        FfmpegPaths ffmpeg, string videoPath, TranscribeChoice? choice, string? zhVariant, string clientVersion,
        Action<TranscribeProgress>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        string? jobId = null;
        try
        {
            Directory.CreateDirectory(dir);
            progress?.Invoke(new TranscribeProgress("extractingAudio"));
            var audio = Path.Combine(dir, "audio.wav");
            var failed = await ExtractAsync(ffmpeg, videoPath, audio, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return new TranscribeOutcome.Cancelled();
            if (failed is not null) return failed;

            // 16 kHz mono PCM16 is 32000 bytes a second after the 44-byte header.
            var seconds = Math.Max(0, new FileInfo(audio).Length - 44) / 32000.0;
            var request = new BreezeWhisperContract.TranscribeRequest
            {
                AudioPath = audio,
                AudioDurationSeconds = seconds,
                LanguageHint = choice?.Language is { Length: > 0 } and not "auto" ? choice.Language : null,
                Model = choice?.Model,
                ZhVariant = zhVariant,
                ClientVersion = clientVersion,
            };
            var (code, body) = await SendAsync(HttpMethod.Post, "v1/transcribe", request, ShortTimeout, ct).ConfigureAwait(false);
            var job = BreezeWhisperContract.Deserialize<BreezeWhisperContract.JobSnapshot>(body);
            diag?.Invoke($"transcribe {Path.GetFileName(videoPath)}: {seconds:0.0}s audio, model {choice?.Model}, HTTP {code}, job {job?.JobID}");
            if (code is < 200 or > 299 || job is null)
                return Fail(job?.ErrorCode, job?.ErrorMessage ?? $"HTTP {code}: {Clip(body)}");
            jobId = job.JobID;

            while (!job.IsTerminal)
            {
                progress?.Invoke(new TranscribeProgress(job.Phase ?? "transcribing", job.Fraction));
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                (code, body) = await SendAsync(HttpMethod.Get, $"v1/jobs/{Uri.EscapeDataString(jobId ?? "")}", null, ShortTimeout, ct)
                    .ConfigureAwait(false);
                job = BreezeWhisperContract.Deserialize<BreezeWhisperContract.JobSnapshot>(body);
                if (code != 200 || job is null)
                    return Fail(job?.ErrorCode ?? (code == 404 ? BreezeWhisperContract.ErrorCodes.NotFound : null),
                        job?.ErrorMessage ?? $"HTTP {code}: {Clip(body)}");
            }
            jobId = null;
            diag?.Invoke($"job {job.JobID}: {job.Status} {job.ErrorCode} {job.ErrorMessage} segments={job.Segments?.Count}");

            switch (job.Status)
            {
                case "cancelled":
                    return new TranscribeOutcome.Cancelled();
                case "failed":
                    return Fail(job.ErrorCode, job.ErrorMessage);
            }
            var segments = (job.Segments ?? [])
                .Select(s => s with { Text = s.Text.Trim(), End = Math.Max(s.Start, s.End) })
                .Where(s => s.Text.Length > 0)
                .ToList();
            if (segments.Count == 0)
                return new TranscribeOutcome.Failed(Loc.L("没有识别到有效语音，请确认视频里有清晰的人声"));
            return new TranscribeOutcome.Succeeded(segments, job.Model ?? choice?.Model ?? "", job.Language ?? "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new TranscribeOutcome.Cancelled();
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException)
        {
            diag?.Invoke("transcribe: " + e.Message);
            return new TranscribeOutcome.Failed(
                Loc.L("与 BreezeWhisper 的连接断开了，识别没有完成。请确认它还开着，然后重试。"), null, e.Message);
        }
        finally
        {
            // A job still running on our side's exit (cancel) is stopped, so the service doesn't keep working.
            if (jobId is not null) await CancelJobAsync(jobId).ConfigureAwait(false);
            Cleanup(dir);
        }
    }

    async Task CancelJobAsync(string jobId)
    {
        try
        {
            await SendAsync(HttpMethod.Post, $"v1/jobs/{Uri.EscapeDataString(jobId)}/cancel", null, ShortTimeout, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException)
        {
            diag?.Invoke("cancel: " + e.Message);
        }
    }

    /// <summary>One request with its own deadline; a deadline (not the caller's cancel) becomes a TimeoutException.</summary>
    async Task<(int Status, string Body)> SendAsync(HttpMethod method, string path, object? payload, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var request = new HttpRequestMessage(method, path);
        if (payload is not null)
            request.Content = JsonContent.Create(payload, payload.GetType(), options: BreezeWhisperContract.Json);
        try
        {
            using var response = await http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"BreezeWhisper did not answer {path} within {timeout.TotalSeconds:0} s", e);
        }
    }

    /// <summary>16 kHz mono PCM16 WAV of the first audio track; null on success or cancellation.</summary>
    static async Task<TranscribeOutcome.Failed?> ExtractAsync(FfmpegPaths ffmpeg, string source, string destination, CancellationToken ct)
    {
        string[] args =
        [
            "-hide_banner", "-nostdin", "-y",
            "-i", source, "-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", "1", "-ar", "16000",
            "-c:a", "pcm_s16le", "-f", "wav", destination,
        ];
        var result = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, cancellationToken: ct).ConfigureAwait(false);
        if (result.WasCancelled) return null;
        // At least 0.1 s of audio past the header: 3200 bytes.
        if (result.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length >= 44 + 3200) return null;

        var noStream = result.StdErrLines.Any(l =>
            l.Contains("matches no streams", StringComparison.OrdinalIgnoreCase)
            || l.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase));
        if (result.ExitCode == 0 || noStream)
            return new TranscribeOutcome.Failed(Loc.L("这个视频没有音轨，没有可识别的声音。"));
        return new TranscribeOutcome.Failed(Loc.L("音频抽取失败，识别没有开始。"),
            Detail: string.Join("\n", result.StdErrLines.TakeLast(8)));
    }

    /// <summary>A failed job in words the user can act on; the service's own message goes to Detail.</summary>
    static TranscribeOutcome.Failed Fail(string? errorCode, string? message)
    {
        var text = errorCode switch
        {
            BreezeWhisperContract.ErrorCodes.ProRequired => Loc.L("BreezeWhisper 需要专业版才能生成字幕。"),
            BreezeWhisperContract.ErrorCodes.ModelUnavailable => Loc.L("BreezeWhisper 里这个模型还没下载，请先在 BreezeWhisper 里下载后重试。"),
            BreezeWhisperContract.ErrorCodes.AudioUnreadable => Loc.L("BreezeWhisper 读不了抽出的音频。"),
            BreezeWhisperContract.ErrorCodes.Busy => Loc.L("BreezeWhisper 正忙（在运行实时字幕 / 会议录音），等它停下后再试。"),
            BreezeWhisperContract.ErrorCodes.UnsupportedContractVersion => Loc.L("BreezeWhisper 版本与本 App 不兼容"),
            BreezeWhisperContract.ErrorCodes.Interrupted or BreezeWhisperContract.ErrorCodes.NotFound =>
                Loc.L("BreezeWhisper 中途退出了，识别没有完成，请重试。"),
            _ => Loc.L("生成失败"),
        };
        return new TranscribeOutcome.Failed(text, errorCode, message);
    }

    static string Clip(string body) => body.Length > 500 ? body[..500] + "…" : body;

    static void Cleanup(string dir)
    {
        try
        {
            var full = Path.GetFullPath(dir);
            if (!full.StartsWith(Path.GetFullPath(TempRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;
            if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The text shown for a phase; unknown phases read as generic processing.</summary>
    public static string PhaseText(string phase) => phase switch
    {
        "extractingAudio" => Loc.L("正在抽取音频…"),
        "queued" => Loc.L("排队中：BreezeWhisper 正在处理另一个任务…"),
        "loadingModel" => Loc.L("BreezeWhisper 正在加载模型…"),
        "transcribing" => Loc.L("BreezeWhisper 正在识别…"),
        _ => Loc.L("正在处理…"),
    };

    /// <summary>The Chinese script the service writes for an interface language: "zh-TW" for Traditional.</summary>
    public static string ZhVariantFor(string uiCode) => uiCode == "zh-Hant" ? "zh-TW" : "zh-CN";

    public static IEnumerable<RecognitionSanityCheck.Segment> ForSanityCheck(IReadOnlyList<Segment> segments) =>
        segments.Select(s => new RecognitionSanityCheck.Segment(s.Start, s.End, s.Text));

    /// <summary>Recognized segments as subtitle cues, merged into sentences unless the setting keeps them as they are.</summary>
    public static IReadOnlyList<SrtCue> ToCues(IReadOnlyList<Segment> segments, RecognitionSegmentation segmentation) =>
        SentenceSplitter.Split(
            [.. segments.Select(s => new SrtCue(s.Start, Math.Max(s.Start, s.End), s.Text.Trim())).Where(c => c.Text.Length > 0)],
            SentenceSplitter.Tier.Original,
            mergeSentences: segmentation == RecognitionSegmentation.MergeSentences);
}
