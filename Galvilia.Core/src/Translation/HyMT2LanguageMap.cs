using Galvilia.Core.LocalAI;

namespace Galvilia.Core.Translation;

/// <summary>
/// Maps translation language ids to <b>Hy-MT2's own</b> language codes
/// (<c>zh-CN</c> / <c>zh-TW</c>) and decides which languages are usable in the
/// current lane.
/// </summary>
public static class HyMT2LanguageMap
{
    /// <summary>
    /// The full eligible set in Hy-MT2's own terms.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ByLanguageId { get; } = new Dictionary<string, string>
    {
        ["zh-Hans"] = "zh-CN",
        ["zh-Hant"] = "zh-TW",
        ["en"]      = "en",
        ["ja"]      = "ja",
        ["ko"]      = "ko",
        ["es"]      = "es",
        ["fr"]      = "fr",
        ["de"]      = "de",
        ["ru"]      = "ru",
        ["it"]      = "it",
        ["th"]      = "th",
        ["sv"]      = "sv",
        ["pt"]      = "pt",
        ["vi"]      = "vi",
        ["ar"]      = "ar",
        ["pl"]      = "pl",
        ["nl"]      = "nl",
    };

    /// <summary>
    /// Codes that are not available in the Breeze Whisper lane.
    /// </summary>
    private static readonly HashSet<string> NotInBreezeWhisper =
        ["pt", "vi", "ar", "pl", "nl"];

    /// <summary>
    /// Resolves against the lane currently chosen by LocalAIBackend, so the same id can give a code
    /// in one lane and null in the other.
    /// </summary>
    public static string? Code(string languageId)
        => Code(languageId, LocalAIBackend.UsesBreezeWhisper);

    /// <param name="breezeWhisper">True when asking about the Breeze Whisper lane —
    /// see <see cref="LocalAIBackend.UsesBreezeWhisper"/>.</param>
    public static string? Code(string languageId, bool breezeWhisper)
        => ByLanguageId.GetValueOrDefault(languageId) switch
        {
            { } code when breezeWhisper && NotInBreezeWhisper.Contains(code) => null,
            var code => code,
        };

    /// <summary>
    /// Returns null both for a display name the catalog cannot match and for a language the chosen
    /// lane leaves out, so callers cannot tell the two apart.
    /// </summary>
    public static string? CodeForDisplayName(string displayName, bool breezeWhisper)
    {
        // The catalog works from the display name; the id it returns is the key into ByLanguageId.
        var language = TranslationLanguageCatalog.Match(displayName);
        return language == null ? null : Code(language.Id, breezeWhisper);
    }
}
