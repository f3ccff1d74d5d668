/*
 * Sends a batch of strings to DeepL's /v2/translate endpoint and returns one translation per
 * input, in order. It checks the API key, maps the target language name to a DeepL code, and posts
 * the texts with that code as JSON. The host comes from the endpoints record, based on the key.
 * HTTP status and body are then turned into either a result list or a TranslationException.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Translation;

public sealed class DeepLTranslationAdapter : ITranslationAdapter
{
    private TranslationEndpoints endpoints;

    public DeepLTranslationAdapter(TranslationEndpoints endpoints)
    {
        this.endpoints = endpoints;
    }

    public TranslationProviderId Provider => TranslationProviderId.DeepL;

    /// <summary>
    /// SubtitleTranslator cuts its pending items into slices of this size, so one request carries
    /// at most 50 texts.
    /// </summary>
    public int MaxBatchSize => 50;

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        // An empty key fails at once, before any request is built.
        if (credentials.ApiKey.Length == 0)
            throw TranslationException.MissingCredentials();
        // Fails both when the catalog has no match and when the match has no DeepL code.
        var targetCode = TranslationLanguageCatalog.Match(targetLanguageName)?.DeepLCode
            ?? throw TranslationException.UnsupportedLanguage(targetLanguageName);

        var body = new JsonObject
        {
            ["text"] = new JsonArray(texts.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
            ["target_lang"] = targetCode,
        };

        // A key ending in ":fx" goes to the free host and any other key to the pro host, so
        // "abc:fx" posts to DeepLFree + "/v2/translate".
        using var request = TranslationHttp.PostJson(endpoints.DeepLBase(credentials.ApiKey) + "/v2/translate", body);
        request.Headers.TryAddWithoutValidation("Authorization", "DeepL-Auth-Key " + credentials.ApiKey);
        var (status, responseBody) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        // Checked before the general success test so that a 429 becomes a rate-limit error, not a
        // generic server error.
        if (status == HttpStatusCode.TooManyRequests)
            throw TranslationException.RateLimited();
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, TranslationHttp.ErrorMessage(responseBody, Galvilia.Core.Localization.Loc.L("DeepL 请求失败")));

        if (TranslationHttp.TryParse(responseBody)?["translations"] is not JsonArray translations)
            throw TranslationException.InvalidResponse(responseBody);

        var results = new List<string>();
        foreach (var node in translations)
        {
            // Entries without a string "text" are skipped rather than filled with a blank, so they
            // surface as a count mismatch below.
            if (node?["text"] is JsonValue value && value.TryGetValue<string>(out var translated))
                results.Add(translated);
        }
        // For example, 3 texts with one bad entry give 2 results and CountMismatch(3, 2).
        if (results.Count != texts.Count)
            throw TranslationException.CountMismatch(texts.Count, results.Count);
        return results;
    }
}
