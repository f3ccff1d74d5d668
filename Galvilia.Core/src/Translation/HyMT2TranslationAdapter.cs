using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// Hy-MT2 offline translation served by an installed BreezeWhisper: a batch is sent
/// as one translate request and comes back as one list. A <c>null</c> in the result
/// list means that entry could not be translated; those are surfaced as failures.
/// </summary>
public sealed class HyMT2TranslationAdapter : ITranslationAdapter
{
    private readonly Func<BreezeWhisperClient> clientFactory;

    /// <summary>
    /// Set once <see cref="EnsureAvailableAsync"/> has passed for this adapter.
    /// </summary>
    private bool available;

    public HyMT2TranslationAdapter(Func<BreezeWhisperClient> clientFactory)
    {
        this.clientFactory = clientFactory;
    }

    public TranslationProviderId Provider => TranslationProviderId.HyMT2;

    public int MaxBatchSize => 40;

    public TimeSpan RequestTimeout => TimeSpan.FromSeconds(300);

    /// <summary>This build's own version, sent as <c>clientVersion</c>.</summary>
    private static string ClientVersion =>
        typeof(HyMT2TranslationAdapter).Assembly.GetName().Version?.ToString(3) ?? "";

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        // breezeWhisper: true — this is the BreezeWhisper lane.
        var code = HyMT2LanguageMap.CodeForDisplayName(targetLanguageName, true)
                   ?? throw TranslationException.UnsupportedLanguage(targetLanguageName);

        // A fresh client is made per batch and disposed in the finally block, on success and on
        // every throw.
        var client = clientFactory();
        try
        {
            // The capability check runs until it has passed once.
            if (!available)
            {
                // Gets the target code so an unsupported language is refused before any text is
                // sent.
                await EnsureAvailableAsync(client, code, targetLanguageName, ct)
                    .ConfigureAwait(false);
                available = true;
            }

            int status;
            BreezeWhisperContract.TranslateResponse? response;
            string raw;
            try
            {
                (status, response, raw) = await client.TranslateAsync(new BreezeWhisperContract.TranslateRequest
                {
                    Texts = texts,
                    TargetLanguage = code,
                    ClientVersion = ClientVersion,
                }, RequestTimeout, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Marked retryable because the tool may just be closed, and the same batch can
                // succeed later.
                throw TranslationException.Offline(
                    Loc.L("连不上 BreezeWhisper，这一批没有翻译。请确认它的窗口开着，然后重试。"),
                    ex.Message, retryable: true);
            }
            catch (TimeoutException ex)
            {
                // The batch is dead; surface it so the queue can retry, same shape as
                // the connection-refused case above.
                throw TranslationException.Offline(
                    Loc.L("BreezeWhisper 长时间没有返回译文，这一批已放弃。"),
                    ex.Message, retryable: true);
            }

            // No parseable body. A 404 means the installed version is too old.
            if (response == null)
            {
                // A 404 with no body means the translate endpoint does not exist, which is
                // reported as an outdated install rather than a bad response.
                if (status == 404)
                {
                    throw TranslationException.Offline(OutdatedMessage(null), "", retryable: false);
                }
                // Caps the raw body at 500 characters plus an ellipsis, so a large or binary reply
                // stays readable in the detail.
                throw TranslationException.InvalidResponse(
                    raw.Length > 500 ? raw[..500] + "…" : raw);
            }

            if (response.Status != "succeeded")
            {
                throw Describe(status, response);
            }
            if (response.Translations is not { } translations)
            {
                throw TranslationException.InvalidResponse(
                    raw.Length > 500 ? raw[..500] + "…" : raw);
            }
            // A count mismatch would mis-assign every line after the drift, so fail
            // loudly rather than guess.
            if (translations.Count != texts.Count)
            {
                // Checked before the null count, so a short list is reported as a mismatch and not
                // as missing entries.
                throw TranslationException.CountMismatch(texts.Count, translations.Count);
            }
            // Entries that could not be translated come back as null.
            var nullCount = translations.Count(t => t == null);
            if (nullCount > 0)
            {
                throw TranslationException.Offline(
                    Loc.Lf("Hy-MT2 有 {0} 条没能翻译", nullCount), "", retryable: true);
            }
            return [.. translations];
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Self-test for the settings panel: checks that BreezeWhisper can serve Hy-MT2
    /// and reports its version and the number of supported target languages. Throws
    /// <see cref="TranslationException"/> on failure.
    /// </summary>
    public static async Task<string> ProbeAsync(
        BreezeWhisperClient client, CancellationToken ct = default)
    {
        // Passes a null code, so the language check is skipped and only install and readiness are
        // tested.
        var (install, cap) = await EnsureAvailableAsync(client, null, "", ct).ConfigureAwait(false);
        // The version is shown only when it is non-empty and not the literal "test".
        var versionPart = install?.Version is { Length: > 0 } v && v != "test"
            ? $"{v} " : "";
        return Loc.Lf("可用：BreezeWhisper {0}支持 {1} 种目标语言。", versionPart,
            cap.Hymt2Languages?.Count
            // Fallback for a build without the array: the languages this lane maps.
            ?? HyMT2LanguageMap.ByLanguageId.Keys
                .Count(k => HyMT2LanguageMap.Code(k, breezeWhisper: true) != null));
    }

    /// <summary>
    /// Throws the user-facing reason the installed BreezeWhisper can't serve Hy-MT2
    /// translation; otherwise returns its install and capability record.
    /// </summary>
    private static async Task<(BreezeWhisperInstall Install, BreezeWhisperContract.Capability Capability)>
        EnsureAvailableAsync(BreezeWhisperClient client, string? code, string languageName,
            CancellationToken ct)
    {
        // Runs on every translate call until it has passed once, and on every probe, since
        // ProbeAsync ignores the cached flag.
        var probe = await client.CheckCapabilityAsync(null, ct).ConfigureAwait(false);
        switch (probe.Outcome)
        {
            case BreezeWhisper.CapabilityOutcome.NotInstalled:
                throw TranslationException.Offline(
                    Loc.L("没有检测到 BreezeWhisper。Hy-MT2 离线翻译要在本机装好 BreezeWhisper 才能用；也可以换一个翻译服务。"),
                    "", retryable: false);
            case BreezeWhisper.CapabilityOutcome.Outdated:
                throw TranslationException.Offline(
                    OutdatedMessage(probe.Install?.Version),
                    "", retryable: false);
            case BreezeWhisper.CapabilityOutcome.Unreachable:
                throw TranslationException.Offline(
                    probe.Detail ?? Loc.L("连不上 BreezeWhisper。"),
                    probe.Detail ?? "", retryable: false);
        }
        // The switch has thrown for every outcome that lacks a capability, so the rest of the
        // method relies on it being present.
        var cap = probe.Capability!;
        // Both a missing flag and false count as an install too old for the translate job.
        if (cap.SupportsTranslateJob != true)
        {
            throw TranslationException.Offline(
                OutdatedMessage(probe.Install?.Version),
                "", retryable: false);
        }
        // The capability reports whether the Hy-MT2 model files are in place.
        if (cap.Hymt2Ready == false)
        {
            throw TranslationException.Offline(
                Loc.L("BreezeWhisper 安装不完整，缺少 Hy-MT2 模型文件，请重新安装后再试。"),
                "", retryable: false);
        }
        // An absent or empty language list means the tool did not say, and every code is allowed.
        if (code is not null && cap.Hymt2Languages is { Count: > 0 } langs
            && !langs.Contains(code))
        {
            throw TranslationException.UnsupportedLanguage(languageName);
        }
        return (probe.Install!, cap);
    }

    private static string OutdatedMessage(string? version) =>
        version is { Length: > 0 } v && v != "test"
            ? Loc.Lf("BreezeWhisper {0} 太旧，不支持 Hy-MT2 离线翻译，请升级到 3.154.0 及以上。", v)
            : Loc.L("当前 BreezeWhisper 版本太旧，不支持 Hy-MT2 离线翻译，请升级到 3.154.0 及以上。");

    /// <summary>
    /// Translates BreezeWhisper's error codes into messages the user can act on.
    /// </summary>
    private static TranslationException Describe(int status, BreezeWhisperContract.TranslateResponse r)
    {
        var raw = r.ErrorMessage ?? "";
        // Only busy becomes a rate limit, carrying the HTTP status, so callers can treat it as
        // retryable.
        return r.ErrorCode switch
        {
            "proRequired" => TranslationException.Offline(
                OutdatedMessage(null), raw, retryable: false),
            // busy is retryable, so it is reported as rate limiting.
            "busy" => TranslationException.RateLimited(
                Loc.L("BreezeWhisper 正忙（在运行实时字幕 / 会议录音），这一批没有翻译。等它停下后再试。"),
                raw, status),
            "modelUnavailable" => TranslationException.Offline(
                Loc.L("BreezeWhisper 安装不完整，缺少 Hy-MT2 模型文件，请重新安装后再试。"),
                raw, retryable: false),
            "unsupportedContractVersion" => TranslationException.Offline(
                Loc.L("BreezeWhisper 版本与本 App 不兼容"), raw, retryable: false),
            "badRequest" => TranslationException.Offline(
                Loc.Lf("BreezeWhisper 拒绝了翻译请求：{0}", raw), raw, retryable: false),
            // A runner fault: retrying the very same text is worthwhile.
            "engineFailed" => TranslationException.Offline(
                Loc.L("Hy-MT2 离线翻译出错了，请再试一次。"), raw, retryable: true),
            _ => TranslationException.Offline(
                Loc.L("Hy-MT2 翻译失败"),
                raw.Length > 0 ? raw : $"HTTP {status}", retryable: status >= 500),
        };
    }
}
