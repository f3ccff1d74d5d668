/*
 * Groups provider, target language name, credentials and Chinese script mode into one record.
 */
namespace Galvilia.Core.Translation;

public sealed record TranslationRequest(
    TranslationProviderId Provider,
    string TargetLanguageName,
    TranslationCredentials Credentials,
    ChineseScriptConversion.Mode ScriptMode);
