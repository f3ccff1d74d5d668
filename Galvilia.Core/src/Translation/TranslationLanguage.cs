/*
 * Describes translation target languages and the catalogue the language picker draws from. Each
 * TranslationLanguage carries a stable Id and per-provider codes, where a null code means that
 * provider cannot target it. IsSupportedBy reports this and PickerLabel turns it into an annotated
 * name, e.g. zh-Hant under DeepL. HyMT2 support is looked up by Id in HyMT2LanguageMap, and
 * providers without their own arm accept every language.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Translation;

/// <summary>
/// 一门语言以及它在各服务商那边的代码。
///
/// <para>同一门语言各服务商的代码完全不一样：DeepL 要 <c>ZH</c>，百度要 <c>zh</c>。
/// 所以目标语言存一个稳定的 <see cref="Id"/>，发请求时再翻成该服务商要的那个代码。</para>
/// </summary>
public sealed record TranslationLanguage(
    string Id,
    string DisplayName,
    string? DeepLCode,
    string? BaiduCode)
{
    /// <summary>该服务商有没有对应这门语言（DeepL 没有繁体，不给选）。</summary>
    public bool IsSupportedBy(TranslationProviderId provider) => provider switch
    {
        TranslationProviderId.DeepL => DeepLCode is not null,
        TranslationProviderId.Baidu => BaiduCode is not null,
        TranslationProviderId.HyMT2 => HyMT2LanguageMap.Code(Id) is not null,
        _ => true,
    };

    /// <summary>
    /// 下拉框里显示的名字 —— 该服务商不支持这门语言时，在名字后面注明哪家不支持。
    /// </summary>
    public string PickerLabel(TranslationProviderId provider) =>
        IsSupportedBy(provider)
            ? DisplayName
            : Loc.Lf("{0}（{1} 不支持）", DisplayName, TranslationProviders.ShortName(provider));

    /// <summary>是简繁中文（<c>"zh-Hans"</c> / <c>"zh-Hant"</c>）。</summary>
    public bool IsChinese => Id is "zh-Hans" or "zh-Hant";
}

/// <summary>
/// 翻译的目标语言列表。
///
/// <para>常用的 11 种固定在前面，其余按语言代码的字母顺序排在后面。</para>
/// </summary>
public static class TranslationLanguageCatalog
{
    /// <summary>固定在前面的「常用」语言数量。</summary>
    public const int FrequentCount = 11;

    /// <summary>
    /// Order matters: the first FrequentCount entries form the frequent group, Default is the first
    /// entry, and Match returns the first display-name hit. Match trims only its input and ignores
    /// case, so " english " finds English.
    /// </summary>
    public static IReadOnlyList<TranslationLanguage> All { get; } =
    [
        // 常用 —— 固定在前
        new("zh-Hans", "简体中文", "ZH", "zh"),
        new("zh-Hant", "繁體中文", null, "cht"),
        new("en", "English", "EN-US", "en"),
        new("ja", "日本語", "JA", "jp"),
        new("ko", "한국어", "KO", "kor"),
        new("fr", "Français", "FR", "fra"),
        new("de", "Deutsch", "DE", "de"),
        new("es", "Español", "ES", "spa"),
        new("pt", "Português", "PT-PT", "pt"),
        new("ru", "Русский", "RU", "ru"),
        new("it", "Italiano", "IT", "it"),

        // 其余 —— 字母顺序
        new("ar", "阿拉伯语", "AR", "ara"),
        new("bg", "保加利亚语", "BG", "bul"),
        new("cs", "捷克语", "CS", "cs"),
        new("da", "丹麦语", "DA", "dan"),
        new("el", "希腊语", "EL", "el"),
        new("et", "爱沙尼亚语", "ET", "est"),
        new("fi", "芬兰语", "FI", "fin"),
        new("hu", "匈牙利语", "HU", "hu"),
        new("nl", "荷兰语", "NL", "nl"),
        new("pl", "波兰语", "PL", "pl"),
        new("ro", "罗马尼亚语", "RO", "rom"),
        new("sl", "斯洛文尼亚语", "SL", "slo"),
        new("sv", "瑞典语", "SV", "swe"),
        new("th", "泰语", "TH", "th"),
        new("vi", "越南语", "VI", "vie"),
        new("wyw", "文言文", null, "wyw"),
        new("yue", "粤语", null, "yue"),
    ];

    /// <summary>
    /// Take and Skip split purely by position, so adding or removing a frequent entry without
    /// changing FrequentCount moves languages into the wrong group.
    /// </summary>
    public static IEnumerable<TranslationLanguage> Frequent => All.Take(FrequentCount);

    public static IEnumerable<TranslationLanguage> Others => All.Skip(FrequentCount);

    /// <summary>兜底默认值。</summary>
    public static TranslationLanguage Default => All[0];

    /// <summary>
    /// 按显示名（忽略大小写和首尾空白）匹配目录里的一门语言 —— 用于读存盘的目标语言。
    /// 传入 <c>null</c> 或匹配不上就返回 <c>null</c>，由调用方回落到默认。
    /// </summary>
    public static TranslationLanguage? Match(string displayName) =>
        displayName is null
            ? null
            : All.FirstOrDefault(l => string.Equals(l.DisplayName, displayName.Trim(), StringComparison.OrdinalIgnoreCase));
}
