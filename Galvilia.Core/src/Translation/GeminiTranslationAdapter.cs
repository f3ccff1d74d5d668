/*
 * Translates a batch through Gemini's generateContent endpoint, reusing the system prompt, user
 * JSON and answer parser of the OpenAI-compatible adapter. The model comes from the credentials or
 * a default, the key travels in a header, and the answer is asked for as JSON at temperature 0.2.
 * The text parts of the first candidate are concatenated and handed to the shared parser, which
 * checks the JSON shape and the translation count. Missing key, rate limiting, a failing status
 * (with the service's own message when it has one) and empty content each throw.
 */
using System.Net;
using System.Text.Json.Nodes;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// Google Gemini's <c>generateContent</c> API, with the same JSON-in, JSON-out prompt as the
/// OpenAI-compatible adapter; the answer is asked for as <c>application/json</c>.
/// </summary>
public sealed class GeminiTranslationAdapter : ITranslationAdapter
{
    private readonly TranslationEndpoints endpoints;

    public GeminiTranslationAdapter(TranslationEndpoints endpoints)
    {
        this.endpoints = endpoints;
    }

    public TranslationProviderId Provider => TranslationProviderId.Gemini;

    public int MaxBatchSize => 40;

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        // Only the API key is required here; no app id or base URL is needed.
        if (credentials.ApiKey.Length == 0)
            throw TranslationException.MissingCredentials();
        // A model name that is blank after trimming falls back to the default model.
        var model = credentials.Model.Trim() is { Length: > 0 } m ? m : TranslationProviders.GeminiDefaultModel;

        var body = new JsonObject
        {
            ["systemInstruction"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject { ["text"] = OpenAICompatibleTranslationAdapter.SystemPrompt(targetLanguageName) }),
            },
            ["contents"] = new JsonArray(new JsonObject
            {
                ["role"] = "user",
                ["parts"] = new JsonArray(new JsonObject { ["text"] = OpenAICompatibleTranslationAdapter.UserContent(texts, targetLanguageName) }),
            }),
            ["generationConfig"] = new JsonObject { ["temperature"] = 0.2, ["responseMimeType"] = "application/json" },
        };
        // The model name is escaped so characters such as '/' in it stay inside its path segment.
        using var request = TranslationHttp.PostJson($"{endpoints.Gemini}/models/{Uri.EscapeDataString(model)}:generateContent", body);
        request.Headers.TryAddWithoutValidation("x-goog-api-key", credentials.ApiKey);
        var (status, responseBody) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.TooManyRequests)
            throw TranslationException.RateLimited();
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, TranslationHttp.ErrorMessage(responseBody, Loc.L("Gemini 请求失败")));

        // A blocked or empty candidate has no text part, which reads as an invalid response.
        string? content = null;
        try
        {
            // Only the first candidate is read; a part whose text is null adds nothing to the
            // concatenation, and a non-string text throws InvalidOperationException, which leaves
            // content null.
            if (TranslationHttp.TryParse(responseBody)?["candidates"]?[0]?["content"]?["parts"] is JsonArray parts)
                content = string.Concat(parts.Select(p => p?["text"]?.GetValue<string>()));
        }
        catch (InvalidOperationException) { }
        // Null or empty content, whether the answer was missing, unreadable or all parts lacked
        // text, ends as an invalid response carrying the raw body.
        return OpenAICompatibleTranslationAdapter.ParseTranslations(
            content is { Length: > 0 } ? content : throw TranslationException.InvalidResponse(responseBody), texts.Count);
    }
}
