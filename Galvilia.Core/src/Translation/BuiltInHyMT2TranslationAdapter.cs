using Galvilia.Core.Localization;
using Galvilia.Core.LocalAI;

namespace Galvilia.Core.Translation;

/// <summary>
/// Hy-MT2 running <b>in-process</b> — the built-in lane.
///
/// Unlike <see cref="HyMT2TranslationAdapter"/> this takes no
/// <c>BreezeWhisperClient</c> factory; it only needs the downloaded model.
/// </summary>
public sealed class BuiltInHyMT2TranslationAdapter : ITranslationAdapter
{
    private readonly HyMT2Translator? translator;
    private readonly Func<bool> modelReady;

    public BuiltInHyMT2TranslationAdapter(HyMT2Translator? translator = null,
        Func<bool>? modelReady = null)
    {
        this.translator = translator;
        // The default check reads the download state on every call, so a model downloaded after
        // construction is seen without a new adapter.
        this.modelReady = modelReady ?? (() => LocalModels.IsDownloaded(LocalModelId.HyMT2));
    }

    public TranslationProviderId Provider => TranslationProviderId.HyMT2;

    public int MaxBatchSize => 40;

    public TimeSpan RequestTimeout => TimeSpan.FromSeconds(300);

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        // Passing false always looks the language up in the full set, because the in-process lane
        // has no Breeze Whisper exclusions.
        var code = HyMT2LanguageMap.CodeForDisplayName(targetLanguageName, false)
                   ?? throw TranslationException.UnsupportedLanguage(targetLanguageName);
        // Ready check before the load.
        if (!modelReady())
        {
            throw TranslationException.Offline(
                Loc.L("Hy-MT2 离线翻译模型还没下载。请到「设置 ▸ 离线模型」下载后再试。"),
                "", false);
        }

        string[] translated;
        try
        {
            // An injected translator wins; otherwise the shared instance is used, so runs share
            // one loaded model.
            translated = await (translator ?? HyMT2Translator.Shared)
                .TranslateBatchAsync(texts, code, ct).ConfigureAwait(false);
        }
        catch (LocalAIException ex)
        {
            // Local model failures get the same offline shape as the installed-tool lane, with the
            // final flag false.
            throw TranslationException.Offline(ex.Message, ex.Detail, false);
        }
        // A count mismatch would mis-assign every line after the drift.
        if (translated.Length != texts.Count)
        {
            throw TranslationException.CountMismatch(texts.Count, translated.Length);
        }

        // Entries that could not be translated come back as null.
        int nullCount = translated.Count(t => t == null);
        if (nullCount > 0)
        {
            // One untranslated entry fails the whole batch, with the final flag true, rather than
            // writing back a partial result.
            throw TranslationException.Offline(
                Loc.Lf("Hy-MT2 有 {0} 条没能翻译", nullCount), "", true);
        }
        // Copies into a new array so the caller never holds the translator's own array.
        return [.. translated];
    }
}
