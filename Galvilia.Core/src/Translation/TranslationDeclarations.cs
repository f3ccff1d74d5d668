/*
 * Declares the translation provider ids, the failure kinds a TranslationException carries, and the
 * contracts for identifying a text's language and for storing credentials per provider.
 */
namespace Galvilia.Core.Translation;

/// <summary>翻译服务商。存盘用 <see cref="TranslationProviders.Key"/> 的字符串，不用序号。</summary>
public enum TranslationProviderId
{
    DeepL,
    HyMT2,
    OpenAI,
    Gemini,
    Baidu,
    CustomOpenAICompatible,
}

/// <summary><see cref="TranslationException"/> 的失败种类。</summary>
public enum TranslationErrorKind
{
    MissingCredentials,
    UnsupportedLanguage,
    InvalidResponse,
    CountMismatch,
    RateLimited,
    Offline,
    Server,
    Network,
}

/// <summary>认一段文字是哪门语言：最可能的 ISO 639-1 代码和置信度；判断不了返回 <c>null</c>。</summary>
public interface ILanguageIdentifier
{
    (string TwoLetterCode, double Confidence)? Top(string text);
}

/// <summary>各服务商凭据的存取。清空 = 存 <see cref="TranslationCredentials.Empty"/>。</summary>
public interface ITranslationCredentialStore
{
    /// <summary>上一次读写失败的原因；成功时为 <c>null</c>。</summary>
    string? LastError { get; }

    /// <summary>
    /// DpapiCredentialStore returns Empty when a load fails and false when a save fails, in both
    /// cases recording the reason in LastError.
    /// </summary>
    TranslationCredentials Load(TranslationProviderId provider);

    bool Save(TranslationProviderId provider, TranslationCredentials credentials);
}
