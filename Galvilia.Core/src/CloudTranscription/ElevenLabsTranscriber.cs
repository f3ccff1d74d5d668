/*
 * Turns the speech in a video into timed subtitle segments using the ElevenLabs speech-to-text
 * endpoint. TranscribeVideoAsync extracts the first audio track with ffmpeg into a temp directory
 * created for that call, and measures it with ffprobe. When the audio is longer than
 * MaxChunkSeconds it is split into equal pieces, and each piece goes through SendAsync. SendAsync
 * builds the multipart request, retries network errors, 429 and 5xx, and maps other failures to
 * user-facing text through Describe and ParseError. Parsed words are shifted by each piece's start
 * offset, Chinese script is unified by Normalize, and the temp directory is removed in a finally
 * block.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Galvilia.Core.About;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Translation;
using Segment = Galvilia.Core.BreezeWhisper.BreezeWhisperContract.Segment;

namespace Galvilia.Core.CloudTranscription;

/// <summary>
/// 用 ElevenLabs 的语音转文字（<c>POST /v1/speech-to-text</c>，Scribe v2）把视频里的声音写成字幕。
///
/// ElevenLabs 自己就返回**词级**时间戳（<c>words</c> 数组，每个词带 <c>start</c>/<c>end</c>），所以这里
/// 不做时间锚点，解析结果直接转换成统一的 segment 列表，下游的字幕处理和其他转写器共用。
///
/// 日志里既不记 Key 也不记音频内容。
/// </summary>
public sealed class ElevenLabsTranscriber
{
    /// <summary>
    /// Relative paths such as "v1/speech-to-text" are resolved against this URI, so a base URL
    /// needs a trailing slash or its last path segment is replaced.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.elevenlabs.io/";
    public const string ModelId = "scribe_v2";
    public const string ChoiceKey = "elevenlabs-scribe_v2";
    /// <summary>
    /// Used as ffmpeg's -b:a both for the full extraction and for every cut piece.
    /// </summary>
    public const string AudioBitrate = "48k";

    /// <summary>
    /// One client is shared by all instances; the five-minute PooledConnectionLifetime replaces
    /// long-lived pooled connections instead of reusing them indefinitely.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var h = GalviliaHttp.Create(
            new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) },
            true);
        h.Timeout = Timeout.InfiniteTimeSpan;   // 单次请求靠 RequestTimeout 按音频长度计时
        return h;
    }

    /// <summary>
    /// The key is not checked here; an empty or whitespace key becomes a Failed outcome at the
    /// start of TranscribeVideoAsync instead of an exception.
    /// </summary>
    public ElevenLabsTranscriber(FfmpegPaths ffmpeg, string apiKey)
    {
        this.ffmpeg = ffmpeg;
        this.apiKey = apiKey;
    }

    /// <summary>临时文件所在的目录（系统 temp 下）。</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "Galvilia", "elevenlabs");

    /// <summary>
    /// 指向官方接口；可设成同形服务或本地 mock 用来做演练。
    /// </summary>
    public Uri BaseUrl { get; init; } = new(DefaultBaseUrl);

    /// <summary>单次上传/转写的总时长上限（秒），超过就先切分再逐段请求。</summary>
    public double MaxChunkSeconds { get; init; } = 32400;

    /// <summary>连接失败、429 或 5xx 时按顺序等多久再重试，总共重试 <c>RetryDelays.Count</c> 次。</summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
        [TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10)];

    /// <summary>测试/演练用的退避等待点。</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// <summary>
    /// Receives diagnostic lines with file names, durations, sizes, status codes, error codes and
    /// request ids, but neither the key nor audio.
    /// </summary>
    public Action<string>? Log { get; init; }
    /// <summary>
    /// "zh-TW" converts Chinese and Cantonese text to traditional script, any other non-null value
    /// converts it to simplified, and null leaves it unchanged.
    /// </summary>
    public string? ZhVariant { get; init; }

    /// <summary>单次请求的超时：10 分钟打底，再加每分钟音频 30 秒。</summary>
    public static TimeSpan RequestTimeout(double audioSeconds) =>
        TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(Math.Max(0, audioSeconds) / 2);

    /// <summary>
    /// Expected problems come back as Cancelled or Failed outcomes rather than exceptions; progress
    /// moves through "extractingAudio", "uploading" with a fraction, then "transcribing".
    /// </summary>
    public async Task<TranscribeOutcome> TranscribeVideoAsync(
        string videoPath, string language, Action<TranscribeProgress>? progress, CancellationToken ct)
    {
        // Checked before any directory or ffmpeg work, so a missing key costs nothing.
        if (string.IsNullOrWhiteSpace(apiKey)) return new TranscribeOutcome.Failed(MissingKeyMessage());

        // 临时文件放在系统 temp 下自己的目录里，用完就删。
        string dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        // Drives both the extraction time and the total time written to the log.
        var sw = Stopwatch.StartNew();

        try
        {
            Directory.CreateDirectory(dir);

            // 1) 用 ffmpeg 把视频里的第一条音轨单独编码出来（单声道、48 kHz、48 kbps Opus）。
            //    视频损坏在这里就失败，不会浪费一次上传。
            progress?.Invoke(new TranscribeProgress("extractingAudio"));
            string audio = Path.Combine(dir, "audio.ogg");
            // "-map 0:a:0" selects only the first audio stream; with no audio stream ffmpeg
            // reports "matches no streams", which EncodeAsync turns into the no-audio message.
            var failed = await EncodeAsync(["-i", videoPath, "-map", "0:a:0"], audio, ct).ConfigureAwait(false);
            // EncodeAsync also returns null when cancelled, so the token has to be checked before
            // treating null as success.
            if (ct.IsCancellationRequested) return new TranscribeOutcome.Cancelled();
            if (failed is not null) return failed;

            // An unreadable duration comes back as 0, which keeps the audio as one piece of length
            // 0.
            double duration = await DurationAsync(audio, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return new TranscribeOutcome.Cancelled();

            // Start and Length are seconds on the whole video's timeline; Start later becomes the
            // offset added to each word's timestamps.
            var chunks = new List<(string File, double Start, double Length)>();
            if (duration > MaxChunkSeconds)
            {
                // Example: with the default 32400 s limit, a 70000 s track gives n = ceil(2.16) =
                // 3 equal pieces of about 23333.3 s, each under the limit.
                int n = (int)Math.Ceiling(duration / MaxChunkSeconds);
                double len = duration / n;
                for (int i = 0; i < n; i++)
                {
                    string piece = Path.Combine(dir, $"chunk{i}.ogg");
                    double start = i * len;
                    // The last piece asks ffmpeg for one second more than remains, so rounding in
                    // the split points cannot drop the tail. The Math.Min below clamps the recorded length
                    // back to the real remainder.
                    double pieceLen = i == n - 1 ? duration - start + 1 : len;   // 最后一段补到末尾
                    // Putting -ss before -i seeks in the input before decoding; Seconds formats
                    // both times with invariant culture and at most three decimals.
                    var pieceFailed = await EncodeAsync(["-ss", Seconds(start), "-i", audio, "-t", Seconds(pieceLen)], piece, ct)
                        .ConfigureAwait(false);
                    if (ct.IsCancellationRequested) return new TranscribeOutcome.Cancelled();
                    if (pieceFailed is not null) return pieceFailed;
                    // Example: for duration 70000 the last start is 46666.667, pieceLen is
                    // 23334.333, and the recorded length is clamped to 23333.333; that length
                    // sizes the request timeout.
                    chunks.Add((piece, start, Math.Min(pieceLen, duration - start)));
                }
            }
            else
            {
                // Under the limit the extracted file itself is uploaded, with no second encode.
                chunks.Add((audio, 0, duration));
            }

            // The size logged is that of the whole extracted file, not of any piece.
            Log?.Invoke($"elevenlabs {Path.GetFileName(videoPath)}: audio {duration:0.0}s, " +
                        $"{new FileInfo(audio).Length / 1e6:0.0} MB opus, {chunks.Count} request(s), model {ModelId}, lang {language}, " +
                        $"extracted in {sw.Elapsed.TotalSeconds:0.0}s");

            // 2) 逐段上传 → 解析 word 列表 → 平移到整条视频的时间轴 → 简繁归一化。
            var segments = new List<Segment>();
            // The language reported for the whole video is that of the first piece.
            string? detected = null;
            for (int i = 0; i < chunks.Count; i++)
            {
                var (piece, offset, pieceLength) = chunks[i];
                // The lambda captures this per-iteration copy, not the shared loop variable; e.g.
                // piece 1 of 3 half uploaded reports (1 + 0.5) / 3 = 0.5.
                int index = i;
                var result = await SendAsync(piece, language, pieceLength,
                    uploaded => progress?.Invoke(new TranscribeProgress(
                        "uploading", (index + uploaded) / chunks.Count)),
                    () => progress?.Invoke(new TranscribeProgress("transcribing")),
                    ct).ConfigureAwait(false);
                // A cancellation or failure in any piece ends the whole transcription, and
                // segments from earlier pieces are dropped.
                if (result.Outcome is { } stop) return stop;

                // Outcome is null here, and SendAsync only returns a null Outcome together with a
                // non-null Parsed.
                var parsed = result.Parsed!;
                string pieceLanguage = ElevenLabsResponse.NormalizeLanguage(parsed.Language);
                detected ??= pieceLanguage;

                // Scribe 给的就是精确到词的时间戳，直接按这一段在视频里的起点平移。
                segments.AddRange(ElevenLabsResponse.ToSegments(parsed.Words, offset, pieceLanguage));
            }

            // ElevenLabs 按输入语言原样写，这里按 ZhVariant 统一简繁，去掉空段。
            segments = [.. segments.Select(s => s with { Text = Normalize(s.Text, s.Language) })
                                   .Where(s => s.Text.Length > 0)];

            Log?.Invoke($"elevenlabs {Path.GetFileName(videoPath)}: {segments.Count} segments, lang {detected}, total {sw.Elapsed.TotalSeconds:0.0}s");
            // Checked after trimming and normalization, so pieces that produced only whitespace
            // also end up here.
            if (segments.Count == 0)
                return new TranscribeOutcome.Failed(Loc.L("没有识别到有效语音，请确认视频里有清晰的人声"));

            return new TranscribeOutcome.Succeeded(segments, ChoiceKey, detected);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so pieces and the
            // extracted audio never outlive the call.
            Cleanup(dir);
        }
    }

    /// <summary>一次上传的结果：成功只带解析结果，取消/失败只带结果。</summary>
    sealed record SendResult(ElevenLabsResponse.Parsed? Parsed, TranscribeOutcome? Outcome);

    /// <summary>
    /// Sends one audio file and returns either the parsed response or a final outcome; attempt
    /// counts retries, so with the two default delays at most three requests go out.
    /// </summary>
    async Task<SendResult> SendAsync(
        string file, string language, double seconds,
        Action<double> uploaded, Action uploadDone, CancellationToken ct)
    {
        var url = new Uri(BaseUrl, "v1/speech-to-text");

        // 连接失败 / 5xx / 429（且不是账户额度）按 RetryDelays 重试；额度不足、取消、其他 4xx 原样返回。
        // 音频内容不进日志，记的只有（请求 id / 状态码 / 错误码 / 字节数 / 耗时）。
        int attempt = 0;
        while (true)
        {
            // The body and request are rebuilt on every attempt because HttpClient will not send
            // the same request message twice.
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(ModelId), "model_id");
            // 自动识别时省略 language_code——Scribe 自己会在转写结果里标出语言。
            if (language is { Length: > 0 } and not "auto")
                content.Add(new StringContent(language), "language_code");
            // 需要的是逐词时间戳。
            content.Add(new StringContent("word"), "timestamps_granularity");
            // 不标音频事件、不分说话人。
            content.Add(new StringContent("false"), "tag_audio_events");
            content.Add(new StringContent("false"), "diarize");
            // The upload-done callback switches the phase to "transcribing" once the fraction
            // reaches 1, that is, after the last byte is written.
            var audioContent = new UploadContent(file, f => { uploaded(f); if (f >= 1) uploadDone(); });
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/ogg");
            // The form file name is always "audio.ogg", whatever the piece's own name.
            content.Add(audioContent, "file", "audio.ogg");

            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            request.Headers.Add("xi-api-key", apiKey.Trim());   // 往请求头里写之前去掉粘贴带来的换行/空格，不存盘

            // Linked to the caller's token, so it fires on either a caller cancel or the deadline;
            // the catch filters below tell the two apart by checking ct.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Example: a 3600 s piece gets 10 min + 1800 s, a 40-minute deadline.
            timeout.CancelAfter(RequestTimeout(seconds));

            var sw = Stopwatch.StartNew();
            HttpStatusCode status;
            string body;
            TimeSpan? retryAfter;
            try
            {
                using HttpResponseMessage response = await Http
                    .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                // Status and Retry-After are read before the body so they are available for the
                // retry decision below.
                status = response.StatusCode;
                retryAfter = RetryAfter(response);
                body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Log?.Invoke("elevenlabs: cancelled");
                return new SendResult(null, new TranscribeOutcome.Cancelled());
            }
            catch (OperationCanceledException)
            {
                Log?.Invoke($"elevenlabs: timed out after {sw.Elapsed.TotalSeconds:0}s");
                return new SendResult(null, new TranscribeOutcome.Failed(Loc.L("等待 ElevenLabs 返回结果超时，请稍后再试。"),
                    Detail: $"timeout {RequestTimeout(seconds).TotalMinutes:0} min"));
            }
            catch (HttpRequestException e)
            {
                Log?.Invoke($"elevenlabs: network error (attempt {attempt + 1}): {e.Message}");
                // Example with the defaults: the first failure waits 3 s, the second waits 10 s,
                // and the third returns the network error.
                if (attempt < RetryDelays.Count)
                {
                    var cancelled = await WaitAsync(RetryDelays[attempt], ct).ConfigureAwait(false);
                    if (cancelled is not null) return cancelled;
                    attempt++;
                    continue;
                }
                return new SendResult(null,
                    new TranscribeOutcome.Failed(Loc.L("连不上 ElevenLabs，请检查网络后重试。"), Detail: e.Message));
            }

            // Parsed for every response, successes included, so an error code and request id can
            // be logged; a non-JSON body yields three nulls.
            var (errorCode, errorMessage, requestId) = ParseError(body);

            Log?.Invoke($"elevenlabs: HTTP {(int)status} in {sw.Elapsed.TotalSeconds:0.0}s ({body.Length} chars)" +
                        (errorCode is not null ? $" code {errorCode}" : "") +
                        (requestId is not null ? $" request_id {requestId}" : ""));

            // Only 200 counts as success; any other status, other 2xx codes included, falls
            // through to the error handling.
            if (status == HttpStatusCode.OK)
            {
                // A null from Parse means the body could not be used; the detail shown keeps only
                // its first 500 characters.
                var parsed = ElevenLabsResponse.Parse(body);
                return parsed is not null
                    ? new SendResult(parsed, null)
                    : new SendResult(null, new TranscribeOutcome.Failed(Loc.L("ElevenLabs 返回的结果无法解析。"),
                        Detail: body.Length > 500 ? body[..500] + "…" : body));
            }

            // 429 和 5xx 重试；额度不足永远不会变好，原样返回让用户去充值。
            if (status != HttpStatusCode.TooManyRequests && (int)status < 500 || IsQuota(errorCode) || attempt >= RetryDelays.Count)
                return new SendResult(null, Describe((int)status, body));

            // 有 Retry-After 就听它的（只信 0～2 分钟之间的值），否则按梯子等。
            var delay = retryAfter is { } ra && ra > TimeSpan.Zero && ra < TimeSpan.FromMinutes(2)
                ? ra : RetryDelays[attempt];
            // A wait taken from Retry-After still uses up one retry, because attempt is increased
            // either way.
            var stopped = await WaitAsync(delay, ct).ConfigureAwait(false);
            if (stopped is not null) return stopped;
            attempt++;
        }
    }

    /// <summary>等完一次等待返回 <c>null</c>；等待被取消则直接以取消结束（不再发请求）。</summary>
    async Task<SendResult?> WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            // Delay can be replaced for tests; with Task.Delay, a cancel during the wait raises
            // TaskCanceledException, which the catch below handles as an
            // OperationCanceledException.
            await Delay(delay, ct).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException)
        {
            return new SendResult(null, new TranscribeOutcome.Cancelled());
        }
    }

    /// <summary>表示账户额度不足的错误码。</summary>
    static bool IsQuota(string? code) => code is "quota_exceeded" or "insufficient_credits";

    /// <summary>把各种 HTTP 错误整理成能直接展示给用户的结果。</summary>
    public static TranscribeOutcome.Failed Describe(int status, string body)
    {
        var (code, message, requestId) = ParseError(body);

        string text;
        // The quota check comes first, so for example a 429 carrying code quota_exceeded shows the
        // top-up message rather than the rate-limit one.
        if (IsQuota(code) || status == 402)
            text = Loc.L("ElevenLabs 账户额度不足，请到 ElevenLabs 官网充值或升级套餐后再试。");
        else if (status == 401)
            text = Loc.L("ElevenLabs API Key 无效或已被删除，请到 设置 ▸ 生成字幕 重新填写。");
        else if (status == 403)
            text = Loc.L("这个 ElevenLabs API Key 没有使用语音转文字的权限，请在 ElevenLabs 后台给它打开 Speech to Text 权限，或换一个 Key。");
        else if (status == 429)
            text = Loc.L("ElevenLabs 当前请求太多（超出并发或频率限制），请稍后再试。");
        else if (status is 400 or 413 or 415 or 422)
            text = Loc.L("ElevenLabs 无法处理这段音频。");
        else if (status >= 500)
            text = Loc.L("ElevenLabs 服务暂时不可用，请稍后再试。");
        else
            text = Loc.Lf("ElevenLabs 返回了错误（HTTP {0}）。", status);

        // Example: a 429 whose body is
        // {"detail":{"status":"quota_exceeded","message":"m","request_id":"r"}} gives "HTTP 429
        // quota_exceeded: m (request_id r)".
        string detail = $"HTTP {status}"
            + (code is not null ? " " + code : "")          // 机器可读码（如 quota_exceeded）
            + (message is not null ? ": " + message : "")
            + (requestId is not null ? " (request_id " + requestId + ")" : "");
        // The code is also returned separately so callers can match on it without parsing the
        // text.
        return new TranscribeOutcome.Failed(text, code, detail);
    }

    /// <summary>说明去哪里填 API Key。</summary>
    public static string MissingKeyMessage() =>
        Loc.L("还没填写 ElevenLabs API Key，请到 设置 ▸ 生成字幕 填写。");

    /// <summary>从错误响应体里取出 <c>(code, message, request_id)</c>。</summary>
    /// <remarks>
    /// 错误体可能是 <c>{"detail": {"status": "...", "code": ..., "message": "...", "request_id": "..."}}</c>，
    /// 也可能 <c>detail</c> 是一个字符串（<c>{"detail":"..."}</c>），
    /// 或者是校验错误的数组（<c>{"detail":[{"loc":[...],"msg":"...","type":"..."}]}</c>），三种都认。
    /// </remarks>
    public static (string? Code, string? Message, string? RequestId) ParseError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body with no detail, or one that is not JSON and falls to the JsonException catch,
            // gives three nulls, leaving Describe to rely on the status alone.
            if (!doc.RootElement.TryGetProperty("detail", out var detail)) return (null, null, null);

            if (detail.ValueKind == JsonValueKind.String) return (null, detail.GetString(), null);
            // For the array form, each item's msg (or the item's raw JSON when it has none) is
            // joined with "; ", and the fixed code "validation_error" is reported.
            if (detail.ValueKind == JsonValueKind.Array)
                return (
                    "validation_error",
                    string.Join("; ", detail.EnumerateArray().Select(x =>
                        x.TryGetProperty("msg", out var m) ? m.ToString() : x.ToString())),
                    null);
            if (detail.ValueKind != JsonValueKind.Object) return (null, null, null);

            // "code" is preferred; when it is missing or not a string, "status" is used as the
            // code.
            string? code = Str("code") ?? Str("status");
            return (code, Str("message"), Str("request_id"));

            // A local function declared after the return; it reads the captured detail element and
            // yields null for missing or non-string properties.
            string? Str(string n) => detail.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (JsonException) { return (null, null, null); }
    }

    /// <summary>解释响应里的 Retry-After，兼容 delta-seconds（"5"）和 HTTP-date 两种写法。</summary>
    static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var h = response.Headers.RetryAfter;
        // The delta-seconds form is returned as it is, zero included.
        if (h?.Delta is { } d) return d;
        // An HTTP-date in the past becomes zero, which SendAsync's Retry-After check then ignores.
        if (h?.Date is { } when) { var w = when - DateTimeOffset.UtcNow; return w > TimeSpan.Zero ? w : TimeSpan.Zero; }
        // No Retry-After header means SendAsync falls back to RetryDelays.
        return null;
    }

    /// <summary>
    /// 用 ffmpeg 编码；成功（退出码 0 且产出非空文件）或被取消时返回 null，否则返回说明视频有没有声音的失败结果。
    /// ffmpeg 输出大多数走 stderr，错误详情带上最后几行。
    /// </summary>
    async Task<TranscribeOutcome.Failed?> EncodeAsync(IEnumerable<string> input, string destination, CancellationToken ct)
    {
        // -nostdin keeps ffmpeg from waiting on console input and -y lets it overwrite the output
        // file.
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", };
        args.AddRange(input);
        // Output options come after the inputs, so every encode, including cutting pieces,
        // re-encodes to mono 48 kHz Opus in Ogg and drops video, subtitle and data streams.
        args.AddRange(["-vn", "-sn", "-dn", "-ac", "1", "-ar", "48000", "-c:a", "libopus", "-b:a", AudioBitrate, "-application", "voip", "-f", "ogg", destination,]);

        // The started process is passed to ChildProcessJob.TryAssign as soon as it starts.
        var result = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, cancellationToken: ct,
            onStarted: p => ChildProcessJob.TryAssign(p)).ConfigureAwait(false);
        // Cancellation returns null just like success; callers check their token to tell the two
        // apart.
        if (result.WasCancelled) return null;
        // Output of 200 bytes or less counts as not produced.
        if (result.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length > 200) return null;

        bool noAudio = result.StdErrLines.Any(l => l.Contains("matches no streams", StringComparison.OrdinalIgnoreCase) ||
                                                   l.Contains("does not contain any stream", StringComparison.OrdinalIgnoreCase));
        // Exit code 0 with missing or tiny output is read the same way as an explicit no-stream
        // error: the video has no sound.
        if (result.ExitCode == 0 || noAudio)
            return new TranscribeOutcome.Failed(Loc.L("这个视频没有音轨，没有可识别的声音。"));
        // Only the last eight stderr lines are kept as the detail.
        return new TranscribeOutcome.Failed(Loc.L("音频抽取失败，识别没有开始。"), Detail: string.Join("\n", result.StdErrLines.TakeLast(8)));
    }

    async Task<double> DurationAsync(string file, CancellationToken ct)
    {
        // noprint_wrappers and nokey make ffprobe print the container duration as a bare number.
        var result = await ProcessRunner.RunAsync(ffmpeg.FfprobeExe,
            ["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", file],
            cancellationToken: ct).ConfigureAwait(false);
        // Parsed with invariant culture for the decimal point; unparsable, zero or negative values
        // all become 0.
        return double.TryParse(result.StdOut.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0 ? d : 0;
    }

    /// <summary>
    /// Example: 23333.33333 becomes "23333.333" and 0 becomes "0".
    /// </summary>
    static string Seconds(double s) => s.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// 去掉首尾空白；中文/粤语的段落按 <see cref="ZhVariant"/> 统一成繁体（台湾）或简体。
    /// </summary>
    string Normalize(string text, string language)
    {
        string trimmed = text.Trim();
        // Text in other languages, or with no variant set, is only trimmed.
        if (ZhVariant is null || (language != "zh" && language != "yue"))
            return trimmed;
        var direction = ZhVariant == "zh-TW"
            ? ChineseScriptConversion.Direction.SimplifiedToTraditional
            : ChineseScriptConversion.Direction.TraditionalToSimplified;
        return ChineseScriptConversion.Convert(trimmed, direction) ?? trimmed;   // 转换失败时保留原文
    }

    /// <summary>只删 <see cref="TempRoot"/> 下我们自己建的目录。</summary>
    static void Cleanup(string dir)
    {
        try
        {
            string fullDir = Path.GetFullPath(dir);
            // The trailing separator keeps a sibling such as "elevenlabs2" from passing the prefix
            // test, and means TempRoot itself is never deleted.
            if (!fullDir.StartsWith(Path.GetFullPath(TempRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
            // IO and permission errors are swallowed so a failed cleanup never replaces the
            // transcription outcome.
            if (Directory.Exists(fullDir)) Directory.Delete(fullDir, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>等待转写时显示的当前阶段文案。</summary>
    public static string PhaseText(string phase) => phase switch
    {
        "extractingAudio" => Loc.L("正在抽取音频…"),
        "uploading" => Loc.L("正在上传音频到 ElevenLabs…"),
        "transcribing" => Loc.L("ElevenLabs 正在转写…"),
        _ => Loc.L("正在处理…"),
    };

    /// <summary>
    /// Both are set once in the constructor; the key is only written into the request header.
    /// </summary>
    readonly FfmpegPaths ffmpeg;
    readonly string apiKey;

    /// <summary>
    /// 边读边报进度的请求体；没有这一层，大文件 POST 过程中进度会一直停在 0%。
    /// 每涨 256 KB 报一次，收尾时报到 100%。
    /// </summary>
    sealed class UploadContent(string path, Action<double> progress) : HttpContent
    {
        /// <summary>
        /// Read once when the content is created; it also feeds TryComputeLength so the request
        /// carries a Content-Length.
        /// </summary>
        readonly long length = new FileInfo(path).Length;

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            long sent = 0, lastReport = 0;
            // Reporting 0 first starts the progress bar before the first block is read.
            progress(0);
            int read;
            while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                sent += read;
                // Example: a 1,000,000-byte file read in 64 KB blocks reports at 262,144, 524,288
                // and 786,432 bytes, then at 1,000,000 for 1.0.
                if (sent - lastReport >= 256 * 1024 || sent == length)   // 读一块报一次太密，按 256 KB 报；收尾那一下确保报到 100%
                {
                    progress(length == 0 ? 1 : (double)sent / length);
                    lastReport = sent;
                }
            }
        }
        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// Always succeeds with the size measured at construction, so the file must not change size
        /// before it is sent.
        /// </summary>
        protected override bool TryComputeLength(out long size) { size = length; return true; }
    }
}
