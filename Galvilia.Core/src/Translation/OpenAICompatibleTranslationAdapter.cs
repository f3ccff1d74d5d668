using System.Net;
using System.Text.Json.Nodes;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// OpenAI's chat-completions API, and any service that speaks it (the custom provider, whose base
/// URL and model come from the credentials). A batch goes out as one JSON object
/// <c>{"target_language", "texts"}</c> and must come back as <c>{"translations": [...]}</c>.
/// </summary>
public sealed class OpenAICompatibleTranslationAdapter : ITranslationAdapter
{
    private readonly string baseUrl;
    private readonly string defaultModel;
    private readonly bool custom;

    public OpenAICompatibleTranslationAdapter(TranslationProviderId id, string baseUrl, string defaultModel, bool custom)
    {
        Provider = id;
        this.baseUrl = baseUrl;
        this.defaultModel = defaultModel;
        this.custom = custom;
    }

    public TranslationProviderId Provider { get; }

    public int MaxBatchSize => 40;

    public async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct)
    {
        if (!TranslationProviders.HasRequiredCredentials(Provider, credentials))
            throw TranslationException.MissingCredentials();
        var root = custom ? credentials.BaseUrl.Trim().TrimEnd('/') : baseUrl;
        var model = credentials.Model.Trim() is { Length: > 0 } m ? m : defaultModel;

        var body = new JsonObject
        {
            ["model"] = model,
            ["temperature"] = 0.2,
            ["response_format"] = new JsonObject { ["type"] = "json_object" },
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = SystemPrompt(targetLanguageName) },
                new JsonObject { ["role"] = "user", ["content"] = UserContent(texts, targetLanguageName) }),
        };
        using var request = TranslationHttp.PostJson(root + "/chat/completions", body);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + credentials.ApiKey);
        var (status, responseBody) = await TranslationHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.TooManyRequests)
            throw TranslationException.RateLimited();
        if (!TranslationHttp.IsSuccess(status))
            throw TranslationException.Server((int)status, TranslationHttp.ErrorMessage(responseBody, Loc.L("翻译接口请求失败")));

        string? content = null;
        try { content = TranslationHttp.TryParse(responseBody)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>(); }
        catch (InvalidOperationException) { }
        return ParseTranslations(content ?? throw TranslationException.InvalidResponse(responseBody), texts.Count);
    }

    /// <summary>The instructions shared by the chat-style providers (OpenAI-compatible and Gemini).</summary>
    internal static string SystemPrompt(string targetLanguageName) =>
        "You translate subtitles. Translate every string of \"texts\" into " + Describe(targetLanguageName) + ". " +
        "Answer with one JSON object {\"translations\": [...]} holding exactly one translation per input string, in the same order. " +
        "Keep line breaks inside a string. Never merge, split, skip, explain or comment on a string.";

    internal static string UserContent(IReadOnlyList<string> texts, string targetLanguageName) => new JsonObject
    {
        ["target_language"] = targetLanguageName,
        ["texts"] = new JsonArray(texts.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()),
    }.ToJsonString();

    /// <summary>
    /// Reads the model's answer: a <c>{"translations": [...]}</c> object or a bare array, possibly in a
    /// Markdown code fence. Anything else is an invalid response; another length a count mismatch.
    /// </summary>
    internal static IReadOnlyList<string> ParseTranslations(string content, int expected)
    {
        var text = content.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
            text = text[(text.IndexOf('\n') + 1)..].TrimEnd('`', ' ', '\n', '\r');
        var node = TranslationHttp.TryParse(text);
        if ((node as JsonArray ?? (node as JsonObject)?["translations"] as JsonArray) is not { } array)
            throw TranslationException.InvalidResponse(content);
        var results = new List<string>();
        foreach (var item in array)
            if (item is JsonValue value && value.TryGetValue<string>(out var translated))
                results.Add(translated);
        if (results.Count != expected)
            throw TranslationException.CountMismatch(expected, results.Count);
        return results;
    }

    /// <summary>The language as the prompt names it; a custom name is passed on as the user typed it.</summary>
    private static string Describe(string targetLanguageName) => TranslationLanguageCatalog.Match(targetLanguageName)?.Id switch
    {
        "zh-Hans" => "Simplified Chinese (简体中文)",
        "zh-Hant" => "Traditional Chinese (繁體中文), with the wording used in Taiwan",
        "wyw" => "Classical Chinese (文言文)",
        "yue" => "written Cantonese (粤语口语, Traditional characters)",
        _ => targetLanguageName.Trim(),
    };
}
