using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Translation;

/// <summary>Provider-specific request encoding behind one common adapter interface.</summary>
public interface ITranslationAdapter
{
    /// <summary>
    /// Identifies which provider this adapter speaks to.
    /// </summary>
    TranslationProviderId Provider { get; }
    /// <summary>
    /// Upper bound on texts per request; SubtitleTranslator splits pending lines into slices of
    /// this size.
    /// </summary>
    int MaxBatchSize { get; }

    /// <summary>Translates the batch, returning exactly one output per input (same order).</summary>
    Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string targetLanguageName,
        TranslationCredentials credentials,
        CancellationToken ct);

    /// <summary>Per-request timeout. Default is <see cref="TranslationHttp.DefaultTimeout"/> (30s); local LLM-backed adapters may override with
    /// <see cref="TranslationHttp.LlmTimeout"/>.</summary>
    TimeSpan RequestTimeout => TranslationHttp.DefaultTimeout;
}

/// <summary>Endpoint roots, overridable so tests can point every adapter at a local mock server
/// without touching the pure request-building logic.</summary>
public sealed record TranslationEndpoints
{
    /// <summary>
    /// Defaults are the public service roots; init-only so tests can override single entries.
    /// </summary>
    public string DeepLFree { get; init; } = "https://api-free.deepl.com";
    public string DeepLPro { get; init; } = "https://api.deepl.com";
    public string OpenAI { get; init; } = "https://api.openai.com/v1";
    public string Gemini { get; init; } = "https://generativelanguage.googleapis.com/v1beta";
    public string Baidu { get; init; } = "https://fanyi-api.baidu.com/api/trans/vip/translate";
    /// <summary>A +BreezeWhisper package's subtitle translation goes through its own client instead of a base_url.</summary>
    public Func<Galvilia.Core.BreezeWhisper.BreezeWhisperClient>? BreezeWhisper { get; init; }

    /// <summary>
    /// DeepL keys ending in ":fx" are routed to the free endpoint, all others to the pro endpoint;
    /// the comparison is case-sensitive.
    /// </summary>
    public string DeepLBase(string apiKey) =>
        apiKey.EndsWith(":fx", StringComparison.Ordinal) ? DeepLFree : DeepLPro;

    /// <summary>
    /// Gives every HTTP provider a distinct path under one base URL so a single mock server can
    /// answer all of them.
    /// </summary>
    public static TranslationEndpoints AllAt(string baseUrl) => new()
    {
        DeepLFree = baseUrl + "/deepl-free",
        DeepLPro = baseUrl + "/deepl-pro",
        OpenAI = baseUrl + "/openai/v1",
        Gemini = baseUrl + "/gemini/v1beta",
        Baidu = baseUrl + "/baidu/api/trans/vip/translate",
    };

    public static TranslationEndpoints Default { get; } = new();
}

/// <summary>
/// Maps a provider id to its adapter; any id not listed falls back to a custom OpenAI-compatible
/// adapter with an empty URL and model.
/// </summary>
public static class TranslationAdapterFactory
{
    public static ITranslationAdapter Create(TranslationProviderId id, TranslationEndpoints? endpoints = null)
    {
        // When no endpoints are given the shared default roots are used.
        var e = endpoints ?? TranslationEndpoints.Default;
        return id switch
        {
            TranslationProviderId.DeepL => new DeepLTranslationAdapter(e),
            TranslationProviderId.OpenAI => new OpenAICompatibleTranslationAdapter(TranslationProviderId.OpenAI, e.OpenAI, "gpt-4o-mini", false),
            TranslationProviderId.Gemini => new GeminiTranslationAdapter(e),
            TranslationProviderId.Baidu => new BaiduTranslationAdapter(e),
            // Lands on the built-in path unless LocalAIBackend.UsesBreezeWhisper is set; on the BreezeWhisper path an explicit
            // BreezeWhisper client factory wins over the default one.
            TranslationProviderId.HyMT2 =>
                Core.LocalAI.LocalAIBackend.UsesBreezeWhisper
                    ? new HyMT2TranslationAdapter(e.BreezeWhisper ?? (() => new Galvilia.Core.BreezeWhisper.BreezeWhisperClient()))
                    : new BuiltInHyMT2TranslationAdapter(),
            _ => new OpenAICompatibleTranslationAdapter(TranslationProviderId.CustomOpenAICompatible, "", "", true),
        };
    }
}
