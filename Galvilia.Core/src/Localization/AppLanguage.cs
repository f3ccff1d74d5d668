namespace Galvilia.Core.Localization;

/// The language the user picked. `System` means "follow the system language" and is the only case
/// that depends on the machine rather than on our own translations.
public enum AppLanguage
{
    /// <summary>
    /// Adding a member needs a case in Key and in DisplayName, plus an entry in All. Key throws for
    /// an unlisted value, and Parse only finds members listed in All.
    /// </summary>
    System,
    ZhHans,
    ZhHant,
    En,
}

/// Where a chosen language is written on disk, and its name.
///
/// Kept with the language list rather than in any one caller, because every place that persists a
/// language has to write it in the same format and every place that shows one has to spell it the
/// same way.
public static class AppLanguages
{
    /// <summary>
    /// Following the system is the default choice.
    /// </summary>
    public const AppLanguage Fallback = AppLanguage.System;

    /// How a chosen language is written on disk. Distinct from `Loc.Code`, which is what is in use
    /// right now and never means "follow the system".
    public static string Key(AppLanguage language) => language switch
    {
        AppLanguage.System => "system",
        AppLanguage.ZhHans => "zh-Hans",
        AppLanguage.ZhHant => "zh-Hant",
        AppLanguage.En => "en",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// The language written as `key`, or `null` for a key this build does not know.
    public static AppLanguage? Parse(string key)
        => All.Cast<AppLanguage?>().FirstOrDefault(l => Key(l!.Value) == key);

    /// The code to hand to `Loc.ApplyCode`, or `null` when it should be worked out from the system.
    public static string? Code(AppLanguage language) => language == AppLanguage.System
        ? null
        : Key(language);

    /// The name as it appears in the dropdown. Each language is written in the language it names, so
    /// it reads the same wherever the app is currently set; only `跟随系统` goes through the catalog.
    public static string DisplayName(AppLanguage language) => language switch
    {
        AppLanguage.System => Loc.L("跟随系统"),
        AppLanguage.ZhHans => "简体中文",
        AppLanguage.ZhHant => "繁體中文",
        AppLanguage.En => "English",
        _ => language.ToString(),
    };

    /// The order of the language dropdown.
    public static IReadOnlyList<AppLanguage> All { get; } = new[]
    {
        AppLanguage.System,
        AppLanguage.ZhHans,
        AppLanguage.ZhHant,
        AppLanguage.En,
    };
}
