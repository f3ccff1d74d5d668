/*
 * Holds the fixed facts about each translation provider as switch expressions over
 * TranslationProviderId. Key gives the stable string stored in settings, and Parse reverses it.
 * Display names, kind labels and signup notes are localized UI text. HasRequiredCredentials
 * decides before any request whether the filled-in fields are enough. Baidu needs ApiKey and
 * AppId, the custom endpoint needs ApiKey, BaseUrl and Model, HyMT2 needs nothing, and the rest
 * need only ApiKey. CanRewriteChineseScript is false only for DeepL.
 */
namespace Galvilia.Core.Translation;

/// <summary>
/// 翻译服务商的基础属性：存盘用的键、显示名、注册链接、凭据要求和默认模型。
/// </summary>
public static class TranslationProviders
{
    /// <summary>
    /// Returned by DefaultModel for OpenAI; it is also the first entry of OpenAIModels.
    /// </summary>
    public const string OpenAIDefaultModel = "gpt-4o-mini";
    /// <summary>
    /// Returned by DefaultModel for Gemini; it is also the first entry of GeminiModels.
    /// </summary>
    public const string GeminiDefaultModel = "gemini-3.5-flash-lite";

    /// <summary>
    /// Parse searches only this list, so a provider left out here can never be read back from
    /// settings, even though Key still maps it to a string.
    /// </summary>
    public static IReadOnlyList<TranslationProviderId> All { get; } =
    [
        TranslationProviderId.DeepL,
        TranslationProviderId.HyMT2,
        TranslationProviderId.OpenAI,
        TranslationProviderId.Gemini,
        TranslationProviderId.Baidu,
        TranslationProviderId.CustomOpenAICompatible,
    ];

    /// <summary>
    /// Only OpenAI and Gemini have a preset model list; DefaultModel returns null for every other
    /// provider.
    /// </summary>
    public static IReadOnlyList<string> OpenAIModels { get; } = ["gpt-4o-mini", "gpt-4o", "gpt-4.1-mini", "gpt-4.1"];
    public static IReadOnlyList<string> GeminiModels { get; } = ["gemini-3.5-flash-lite", "gemini-3.6-flash", "gemini-3.8-flash", "gemini-3.1-flash-lite"];

    /// <summary>写进配置里的稳定字符串，不参与界面显示。绝对不要改，改了旧配置就读不回来了。</summary>
    public static string Key(TranslationProviderId id) => id switch
    {
        TranslationProviderId.DeepL => "deepl",
        TranslationProviderId.OpenAI => "openai",
        TranslationProviderId.Gemini => "gemini",
        TranslationProviderId.Baidu => "baidu",
        TranslationProviderId.HyMT2 => "hymt2",
        _ => "custom_openai",
    };

    /// <summary>
    /// The cast to nullable makes FirstOrDefault yield null when no key matches, instead of the
    /// enum's default value. The comparison is exact and case-sensitive: "deepl" parses, but
    /// "DeepL" does not. Any other provider than the five named in Key maps to "custom_openai", so
    /// that string parses to CustomOpenAICompatible.
    /// </summary>
    public static TranslationProviderId? Parse(string key) =>
        All.Cast<TranslationProviderId?>().FirstOrDefault(p => Key(p.Value) == key);

    /// <summary>
    /// Several of these names are localized and change with the UI language, so persisted values
    /// come from Key instead. ShortName reuses this for every provider except HyMT2.
    /// </summary>
    public static string DisplayName(TranslationProviderId id) => id switch
    {
        TranslationProviderId.DeepL => "DeepL",
        TranslationProviderId.OpenAI => "OpenAI",
        TranslationProviderId.Gemini => "Google Gemini",
        TranslationProviderId.Baidu => Localization.Loc.L("百度翻译开放平台"),
        TranslationProviderId.HyMT2 => Localization.Loc.L("Hy-MT2 离线翻译"),
        _ => Localization.Loc.L("自定义 OpenAI 兼容接口"),
    };

    /// <summary>下拉框里名字旁边的小字：服务在哪儿跑。</summary>
    public static string Kind(TranslationProviderId id) => id switch
    {
        TranslationProviderId.HyMT2 => Localization.Loc.L("本机离线"),
        TranslationProviderId.Baidu => Localization.Loc.L("国内服务"),
        TranslationProviderId.CustomOpenAICompatible => Localization.Loc.L("自定义接口"),
        _ => Localization.Loc.L("海外服务"),
    };

    /// <summary>写进译文的服务商信息里，空间有限，用短名。</summary>
    public static string ShortName(TranslationProviderId id) =>
        id == TranslationProviderId.HyMT2 ? "Hy-MT2" : DisplayName(id);

    /// <summary>本地模型不需要 API Key，把设定项隐藏起来而不是只提示「留空」。</summary>
    public static bool RequiresApiKey(TranslationProviderId id) => id != TranslationProviderId.HyMT2;

    /// <summary>凭据页「去哪注册拿 Key」的链接。只放官方开放平台，别放第三方转发站。</summary>
    public static string SignupUrl(TranslationProviderId id) => id switch
    {
        TranslationProviderId.DeepL => "https://www.deepl.com/pro-api",
        TranslationProviderId.OpenAI => "https://platform.openai.com/api-keys",
        TranslationProviderId.Gemini => "https://aistudio.google.com/apikey",
        TranslationProviderId.Baidu => "https://api.fanyi.baidu.com/manage/developer",
        TranslationProviderId.HyMT2 => "",
        _ => "https://platform.openai.com/api-keys",
    };

    /// <summary>说明文字要讲清楚是海外服务还是国内服务 —— 字幕/译文都要喂进去，用户要知道代理的事。</summary>
    public static string SignupNote(TranslationProviderId id) => id switch
    {
        TranslationProviderId.DeepL => Localization.Loc.L("海外服务，翻译质量最好，免费版 Key 也能用。"),
        TranslationProviderId.OpenAI => Localization.Loc.L("海外服务，国内网络可能需要代理。"),
        TranslationProviderId.Gemini => Localization.Loc.L("海外服务，AI Studio 有免费额度，国内网络可能需要代理。"),
        TranslationProviderId.Baidu => Localization.Loc.L("国内服务，个人开发者认证后有免费额度。"),
        TranslationProviderId.HyMT2 => LocalAI.LocalAIBackend.UsesBreezeWhisper
            ? Localization.Loc.L("本机离线翻译，不需要 API Key，不花钱。需要本机装有 BreezeWhisper 3.154.0 或更高版本。")
            : Localization.Loc.L("本机离线翻译，不需要 API Key，不花钱。第一次使用要先下载约 1.1 GB 的模型。"),
        _ => Localization.Loc.L("适用于 Kimi、DeepSeek、SiliconFlow 等兼容 OpenAI 接口的服务。"),
    };

    /// <summary>是不是聊天补全类服务商 —— 它们的提示词里有「文言文」之类只有它们认的指令。</summary>
    public static bool IsLlm(TranslationProviderId id) =>
        id is TranslationProviderId.OpenAI or TranslationProviderId.Gemini
            or TranslationProviderId.CustomOpenAICompatible;

    /// <summary>
    /// 能不能做「简繁转换」（或文言文 / 粤语）——
    ///
    /// <para>
    /// DeepL 没有简体→繁体方向，其余服务商都可以。<br/>
    /// 所以不枚举「哪几家有」，只枚举「哪几家没有」。
    /// </para>
    /// </summary>
    public static bool CanRewriteChineseScript(TranslationProviderId id) =>
        id != TranslationProviderId.DeepL;

    /// <summary>
    /// 必填字段是不是都齐了 —— 没齐的话一发起就是 401/403，没必要真发一次。
    /// 各服务商一套。离线服务（<see cref="TranslationProviderId.HyMT2"/>）不需要任何凭据。
    /// </summary>
    public static bool HasRequiredCredentials(TranslationProviderId id, TranslationCredentials c) => id switch
    {
        TranslationProviderId.Baidu => c.ApiKey.Length > 0 && c.AppId.Length > 0,
        TranslationProviderId.CustomOpenAICompatible => c.ApiKey.Length > 0 && c.BaseUrl.Length > 0 && c.Model.Length > 0,
        TranslationProviderId.HyMT2 => true,
        _ => c.ApiKey.Length > 0,
    };

    /// <summary>
    /// 各服务商的默认模型 —— 切换服务商时带出来。
    /// 其余服务商没有默认模型，返回 <c>null</c>。
    /// </summary>
    public static string? DefaultModel(TranslationProviderId id) => id switch
    {
        TranslationProviderId.OpenAI => OpenAIDefaultModel,
        TranslationProviderId.Gemini => GeminiDefaultModel,
        _ => null,
    };
}
