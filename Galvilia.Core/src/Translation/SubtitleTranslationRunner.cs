using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Translation;

// Runs a translation request end to end: DeepL prefers its document API, everything else — and DeepL when the document route is unavailable — goes through the text translator.
public sealed class SubtitleTranslationRunner
{
    private readonly SubtitleTranslator _translator;
    private readonly DeepLDocumentTranslator _documentTranslator;

    public SubtitleTranslationRunner(SubtitleTranslator translator, DeepLDocumentTranslator documentTranslator)
    {
        _translator = translator;
        _documentTranslator = documentTranslator;
    }

    public Action<string>? Log { get; set; }

    public async Task<TranslationRunResult> RunAsync(
        IReadOnlyList<SubtitleCue> cues,
        TranslationRequest request,
        IProgress<TranslationProgress>? progress,
        CancellationToken ct)
    {
        var result = new TranslationRunResult();

        if (cues.Count == 0)
            return result;

        // Variant Chinese pairs are script conversions, not translations: no provider call.
        if (ChineseScriptConversion.DirectionFor(cues.Select(c => c.Text), request.TargetLanguageName) is { } direction
            && ChineseScriptConversion.UsesLocalConversion(request.ScriptMode, request.Provider))
        {
            foreach (var cue in cues)
                result.Translated[cue.Id] = (cue.Text, ChineseScriptConversion.Convert(cue.Text, direction) ?? cue.Text);

            result.ScriptConversion = direction;
            progress?.Report(new TranslationProgress(cues.Count, cues.Count, ChineseScriptConversion.Label(direction)));
            Log?.Invoke($"script conversion {direction}: {cues.Count} cues, no network request");
            return result;
        }

        if (!TranslationProviders.HasRequiredCredentials(request.Provider, request.Credentials))
        {
            result.ErrorMessage = LocText.Of(() => MissingCredentialsMessage(request.Provider));
            result.LastError = TranslationException.MissingCredentials();
            return result;
        }

        var byId = cues.ToDictionary(c => c.Id);

        if (request.Provider == TranslationProviderId.DeepL)
        {
            var doc = await _documentTranslator.TranslateAsync(cues, request.TargetLanguageName, request.Credentials, progress, ct, null)
                .ConfigureAwait(false);
            if (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                return result;
            }

            if (doc.Success)
            {
                result.UsedDocumentApi = true;
                foreach (var (id, text) in doc.Translated)
                    result.Translated[id] = (byId[id].Text, text);

                // Anything the document route left over goes through the text route.
                var leftover = cues.Where(c => !doc.Translated.ContainsKey(c.Id)).ToList();
                if (leftover.Count == 0)
                    return result;

                Log?.Invoke($"deepl document left {leftover.Count} cues without translation; topping up via text API");
                var topup = await _translator.TranslateAsync(
                    [.. leftover.Select(c => new SubtitleTranslator.Item(c.Id, c.Text))],
                    request.Provider,
                    request.TargetLanguageName,
                    request.Credentials,
                    progress,
                    ct).ConfigureAwait(false);

                result.ToppedUp = topup.Translated.Count;
                Merge(result, topup, byId);
                return result;
            }

            Log?.Invoke("deepl document unavailable, falling back to text API: " + doc.Reason);
        }

        var outcome = await _translator.TranslateAsync(
            [.. cues.Select(c => new SubtitleTranslator.Item(c.Id, c.Text))],
            request.Provider,
            request.TargetLanguageName,
            request.Credentials,
            progress,
            ct).ConfigureAwait(false);

        Merge(result, outcome, byId);
        return result;
    }

    // Translate the queued selection: DeepL goes through its document API the way the whole-file call
    // does, and whatever the document route left behind — plus everything queued for non-document
    // providers — is topped up through the cached text route, whose progress is kept on the full
    // queue's scale.
    public async Task<TranslationRunResult> RunSelectedAsync(
        IReadOnlyList<SubtitleCue> allCues,
        TranslationSelection selection,
        TranslationRequest request,
        IProgress<TranslationProgress>? progress,
        CancellationToken ct)
    {
        var result = new TranslationRunResult();
        var cues = selection.Cues;
        if (cues.Count == 0)
            return result;

        // Mirrors RunAsync: script conversion is local.
        if (ChineseScriptConversion.DirectionFor(allCues.Select(c => c.Text), request.TargetLanguageName) is { } direction
            && ChineseScriptConversion.UsesLocalConversion(request.ScriptMode, request.Provider))
        {
            foreach (var cue in cues)
                result.Translated[cue.Id] = (cue.Text, ChineseScriptConversion.Convert(cue.Text, direction) ?? cue.Text);

            result.ScriptConversion = direction;
            progress?.Report(new TranslationProgress(cues.Count, cues.Count, ChineseScriptConversion.Label(direction)));
            Log?.Invoke($"selected: script conversion {direction}: {cues.Count} cues, no network request");
            return result;
        }

        if (!TranslationProviders.HasRequiredCredentials(request.Provider, request.Credentials))
        {
            result.ErrorMessage = LocText.Of(() => MissingCredentialsMessage(request.Provider));
            result.LastError = TranslationException.MissingCredentials();
            return result;
        }

        var byId = cues.ToDictionary(c => c.Id);

        if (request.Provider == TranslationProviderId.DeepL)
        {
            // Cached answers are taken first; consecutive misses form runs for the document route.
            var misses = new List<SubtitleCue>();
            var missStarts = new HashSet<Guid>();
            var carried = false;
            foreach (var cue in cues)
            {
                if (_translator.TryGetCached(request.Provider, request.TargetLanguageName, request.Credentials, cue.Text, out var hit))
                {
                    result.Translated[cue.Id] = (cue.Text, hit);
                    result.CacheHits++;
                    carried = false;
                    continue;
                }

                if (!carried || selection.RunStarts.Contains(cue.Id))
                    missStarts.Add(cue.Id);

                misses.Add(cue);
                carried = true;
            }

            if (misses.Count == 0)
            {
                progress?.Report(new TranslationProgress(cues.Count, cues.Count, Loc.L("全部命中缓存")));
                return result;
            }

            var offsetProgress = result.CacheHits > 0 && progress != null
                ? new OffsetProgress(progress, result.CacheHits)
                : progress;

            var doc = await _documentTranslator.TranslateAsync(misses, request.TargetLanguageName, request.Credentials, offsetProgress, ct, missStarts)
                .ConfigureAwait(false);
            if (ct.IsCancellationRequested)
            {
                result.Cancelled = true;
                return result;
            }

            if (doc.Success)
            {
                result.UsedDocumentApi = true;
                foreach (var (id, text) in doc.Translated)
                {
                    result.Translated[id] = (byId[id].Text, text);
                    // Shared with the text route's cache so these cues are not translated again.
                    _translator.Remember(request.Provider, request.TargetLanguageName, request.Credentials, byId[id].Text, text);
                }

                // Cues the document route left untranslated go through the text route.
                var leftover = misses.Where(c => !doc.Translated.ContainsKey(c.Id)).ToList();
                Log?.Invoke($"selected: deepl document {doc.Translated.Count}/{misses.Count} ({result.CacheHits} from cache, {missStarts.Count} run(s))");
                if (leftover.Count == 0)
                    return result;

                var topup = await _translator.TranslateAsync(
                    [.. leftover.Select(c => new SubtitleTranslator.Item(c.Id, c.Text))],
                    request.Provider,
                    request.TargetLanguageName,
                    request.Credentials,
                    offsetProgress,
                    ct).ConfigureAwait(false);

                result.ToppedUp = topup.Translated.Count;
                Merge(result, topup, byId);
                return result;
            }

            Log?.Invoke("selected: deepl document unavailable, falling back to text API: " + doc.Reason);

            // The cache route already ran above; the fallback goes straight to the text route so cues are not answered twice.
            var fallback = await _translator.TranslateAsync(
                [.. misses.Select(c => new SubtitleTranslator.Item(c.Id, c.Text))],
                request.Provider,
                request.TargetLanguageName,
                request.Credentials,
                offsetProgress,
                ct).ConfigureAwait(false);
            Merge(result, fallback, byId);
            return result;
        }

        var outcome = await _translator.TranslateAsync(
            [.. cues.Select(c => new SubtitleTranslator.Item(c.Id, c.Text))],
            request.Provider,
            request.TargetLanguageName,
            request.Credentials,
            progress,
            ct).ConfigureAwait(false);

        Merge(result, outcome, byId);
        return result;
    }

    private static void Merge(TranslationRunResult result, SubtitleTranslator.Outcome outcome, IReadOnlyDictionary<Guid, SubtitleCue> byId)
    {
        foreach (var (id, text) in outcome.Translated)
            result.Translated[id] = (byId[id].Text, text);

        result.Requests += outcome.Requests;
        result.CacheHits += outcome.CacheHits;
        result.Cancelled |= outcome.Cancelled;

        if (!outcome.Cancelled && outcome.FailedCount > 0)
        {
            result.FailedCount += outcome.FailedCount;
            result.LastError = outcome.LastError;
            // The count is carried in the caller's locale so it can be re-rendered when the language switches.
            result.ErrorMessage = LocText.Lf("{0} 条翻译失败：{1}", outcome.FailedCount, outcome.LastError?.Message ?? LocText.L("未知错误"));
            var serverMessage = outcome.LastError?.ServerMessage;
            result.ErrorDetail = string.IsNullOrEmpty(serverMessage) ? null : serverMessage;
        }
    }

    // The status line names the credential that is actually missing for the selected provider.
    public static string MissingCredentialsMessage(TranslationProviderId provider) => provider switch
    {
        TranslationProviderId.Baidu => Loc.Lf("当前选中的「{0}」还没有填写 APP ID 和密钥，请先点「API 设置」填好再翻译", TranslationProviders.DisplayName(provider)),
        TranslationProviderId.CustomOpenAICompatible => Loc.Lf("当前选中的「{0}」还没有填全 Base URL、API Key 和模型名，请先点「API 设置」填好再翻译", TranslationProviders.DisplayName(provider)),
        _ => Loc.Lf("当前选中的「{0}」还没有填写 API Key，请先点「API 设置」填好再翻译", TranslationProviders.DisplayName(provider)),
    };

    // Rebases a carried-over run's progress onto the full queue: the cache route answered its cues instantly, so the counter picks up where that count left off instead of rewinding.
    private sealed class OffsetProgress : IProgress<TranslationProgress>
    {
        private readonly IProgress<TranslationProgress> _inner;
        private readonly int _offset;

        public OffsetProgress(IProgress<TranslationProgress> inner, int offset)
        {
            _inner = inner;
            _offset = offset;
        }

        public void Report(TranslationProgress value)
            => _inner.Report(new TranslationProgress((value.Done ?? 0) + _offset, value.Total + _offset, value.Phase));
    }
}

public readonly record struct TranslationProgress(int? Done, int Total, string Phase)
{
    /// <summary>Done / Total for a progress bar; 0 while the work is not sized.</summary>
    public double Fraction => Done is { } done && Total > 0 ? (double)done / Total : 0;
}
