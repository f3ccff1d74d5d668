/*
 * Translates subtitle items through a provider adapter, backed by an in-memory cache that the
 * instance keeps across calls. TranslateAsync first splits the items into cache hits and pending
 * ones. It then sends the pending items in slices of the adapter's MaxBatchSize through
 * TranslateBatchWithRetryAsync, which retries and backs off. Each translated batch is written to
 * both the Outcome and the cache. A failed batch is counted and the loop goes on to the next one.
 * Cancellation ends the loop and returns whatever has been gathered so far.
 */
namespace Galvilia.Core.Translation;

public sealed class SubtitleTranslator
{
    private readonly Func<TranslationProviderId, ITranslationAdapter> adapterFactory;
    private readonly int maxAttempts;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Entries are removed only by ClearCache. Remember and TryGetCached let callers read and fill
    /// it outside a translation run.
    /// </summary>
    private readonly Dictionary<string, string> cache = new();

    public SubtitleTranslator(
        Func<TranslationProviderId, ITranslationAdapter>? adapterFactory = null,
        int maxAttempts = 3,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The default factory builds adapters with the default endpoints.
        this.adapterFactory = adapterFactory ?? (id => TranslationAdapterFactory.Create(id));
        this.maxAttempts = maxAttempts;
        // The delay can be injected so that retry backoff can run without real waiting.
        this.delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    public int CacheCount => cache.Count;
    public void ClearCache() => cache.Clear();

    public bool TryGetCached(TranslationProviderId provider, string language, TranslationCredentials credentials, string text, out string translated)
        => cache.TryGetValue(CacheKey(provider, language, credentials, text), out translated!);

    public void Remember(TranslationProviderId provider, string language, TranslationCredentials credentials, string text, string translated)
        => cache[CacheKey(provider, language, credentials, text)] = translated;

    /// <summary>
    /// The API key is not part of the key, so the same text under another key reuses the entry. A
    /// change of model, base URL or language does not.
    /// </summary>
    public static string CacheKey(TranslationProviderId provider, string language, TranslationCredentials credentials, string text)
        => $"{TranslationProviders.Key(provider)}|{credentials.Model}|{credentials.BaseUrl}|{language}|{text}";

    public async Task<Outcome> TranslateAsync(
        IReadOnlyList<Item> items,
        TranslationProviderId provider,
        string targetLanguageName,
        TranslationCredentials credentials,
        IProgress<TranslationProgress>? progress,
        CancellationToken ct)
    {
        var adapter = adapterFactory(provider);
        var outcome = new Outcome();
        var pending = new List<Item>();
        foreach (var item in items)
        {
            // The lookup is exact per text. Two uncached items with the same text both go to
            // pending and are translated separately.
            if (cache.TryGetValue(CacheKey(provider, targetLanguageName, credentials, item.Text), out var cached))
            {
                outcome.Translated[item.Id] = cached;
                outcome.CacheHits++;
            }
            else
            {
                pending.Add(item);
            }
        }

        var total = items.Count;
        var done = total - pending.Count;
        // When every item hits the cache, no adapter call is made and a single final progress
        // report is sent.
        if (pending.Count == 0)
        {
            progress?.Report(new TranslationProgress(done, total, Galvilia.Core.Localization.Loc.L("全部命中缓存")));
            return outcome;
        }

        // Passes null rather than 0 when nothing came from the cache.
        progress?.Report(new TranslationProgress(done > 0 ? done : null, total, Galvilia.Core.Localization.Loc.L("翻译中…")));
        var start = 0;
        while (start < pending.Count)
        {
            // Checked before each batch, so the batches already finished stay in the outcome.
            if (ct.IsCancellationRequested) { outcome.Cancelled = true; break; }
            // With 120 pending items and a batch size of 50, the slices are 0–49, 50–99 and
            // 100–119, the last being Math.Min(50, 20).
            var batch = pending.GetRange(start, Math.Min(adapter.MaxBatchSize, pending.Count - start));
            try
            {
                var translated = await TranslateBatchWithRetryAsync(batch, adapter, targetLanguageName, credentials, outcome, progress, done, total, ct).ConfigureAwait(false);
                for (int i = 0; i < batch.Count; i++)
                {
                    outcome.Translated[batch[i].Id] = translated[i];
                    cache[CacheKey(provider, targetLanguageName, credentials, batch[i].Text)] = translated[i];
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation lands here. Timeouts already arrive as
                // TranslationException.Network from TranslationHttp.
                outcome.Cancelled = true;
                break;
            }
            catch (TranslationException ex)
            {
                // A failed batch's items get no entry in Translated and are not cached. LastError
                // holds only the most recent failure.
                outcome.FailedCount += batch.Count;
                outcome.LastError = ex;
            }
            // Failed batches also advance done, so progress still reaches total when some batches
            // fail.
            done += batch.Count;
            progress?.Report(new TranslationProgress(done, total, done < total ? Galvilia.Core.Localization.Loc.L("翻译中…") : Galvilia.Core.Localization.Loc.L("完成")));
            // The loop ends once start passes the last index, after the final short slice.
            start += adapter.MaxBatchSize;
        }
        return outcome;
    }

    private async Task<IReadOnlyList<string>> TranslateBatchWithRetryAsync(
        List<Item> batch, ITranslationAdapter adapter, string language,
        TranslationCredentials credentials, Outcome outcome,
        IProgress<TranslationProgress>? progress, int done, int total, CancellationToken ct)
    {
        var texts = batch.Select(b => b.Text).ToList();
        // This placeholder is thrown only when maxAttempts is zero or less, because then the loop
        // never runs.
        TranslationException last = TranslationException.InvalidResponse();
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // An OperationCanceledException thrown here is caught by the caller's filtered catch.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Every attempt counts, including the ones that fail.
                outcome.Requests++;
                var translated = await adapter.TranslateAsync(texts, language, credentials, ct).ConfigureAwait(false);
                if (translated.Count != texts.Count)
                    throw TranslationException.CountMismatch(texts.Count, translated.Count);
                return translated;
            }
            catch (TranslationException ex)
            {
                last = ex;
                // A count mismatch is retried at once, with no delay and no IsRetryable check.
                if (ex.Kind == TranslationErrorKind.CountMismatch) continue;
                // A non-retryable error skips the remaining attempts, and the caller counts the
                // batch as failed.
                if (!ex.IsRetryable) throw;
                if (attempt < maxAttempts - 1)
                {
                    // The backoff doubles: with 3 attempts it waits 1 s after the first and 2 s
                    // after the second, and not at all after the last.
                    var wait = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    progress?.Report(new TranslationProgress(done > 0 ? done : null, total, Galvilia.Core.Localization.Loc.Lf("{0}，{1:0} 秒后重试", ex.IsQuotaOrRateLimit ? Galvilia.Core.Localization.Loc.L("被限流") : Galvilia.Core.Localization.Loc.L("请求失败"), wait.TotalSeconds)));
                    await delay(wait, ct).ConfigureAwait(false);
                }
            }
        }
        // After all attempts are used up, the error from the final attempt is rethrown.
        throw last;
    }

    public readonly record struct Item(Guid Id, string Text);

    public sealed class Outcome
    {
        /// <summary>
        /// Keyed by Item.Id and filled from both cache hits and successful batches.
        /// </summary>
        public Dictionary<Guid, string> Translated { get; } = new();
        public int FailedCount { get; set; }
        public TranslationException? LastError { get; set; }
        public int Requests { get; set; }
        public int CacheHits { get; set; }
        public bool Cancelled { get; set; }
    }
}
