using System.Globalization;
using System.Resources;

namespace Galvilia.Core.Localization;

/// The language the app is shown in, and where a string is looked up.
///
/// The Chinese text is the key: a string in the source language is returned as it is, and any other
/// language looks it up in the embedded `Strings` resources, falling back to the key.
public static class Loc
{
    public const string SourceCode = "zh-Hans";
    public const string UnmatchedFallbackCode = "en";

    /// The language in use right now: the innermost `Scope`, else the applied one.
    public static string Code => scoped.Value ?? current;

    /// <summary>
    /// Always a valid culture, because Code is only ever one of Supported.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Code);

    /// Raised when `ApplyCode` switches to a different language.
    public static event Action? Changed;

    public static string Resolve(AppLanguage language, IEnumerable<string> preferredUiLanguages)
        => AppLanguages.Code(language) ?? ResolveSystem(preferredUiLanguages);

    /// The first of the system's preferred languages we ship, else English.
    public static string ResolveSystem(IEnumerable<string> preferredUiLanguages)
    {
        foreach (var tag in preferredUiLanguages)
        {
            var code = Match(tag);
            if (code != null) return code;
        }

        return UnmatchedFallbackCode;
    }

    static string? Match(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;

        // Accepts "zh_TW" as well as "zh-TW", in any case. For example, "zh-Hant-TW" gives
        // zh-Hant, a bare "zh" gives zh-Hans, "en-US" gives en, and "fr-FR" matches nothing, so
        // the next preferred tag is tried.
        var parts = tag.Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        var language = parts[0].ToLowerInvariant();
        if (language == UnmatchedFallbackCode) return UnmatchedFallbackCode;
        if (language != "zh") return null;

        // The first script or region subtag that decides wins, so "zh-Hans-HK" gives zh-Hans.
        foreach (var subtag in parts.Skip(1))
        {
            switch (subtag.ToLowerInvariant())
            {
                case "hant":
                case "tw":
                case "hk":
                case "mo":
                    return "zh-Hant";
                case "hans":
                case "cn":
                case "sg":
                    return SourceCode;
            }
        }

        return SourceCode;
    }

    public static void Apply(AppLanguage language, IEnumerable<string> preferredUiLanguages)
        => ApplyCode(Resolve(language, preferredUiLanguages));

    public static void ApplyCode(string code)
    {
        if (!Supported.Contains(code))
            throw new ArgumentException("unsupported language: " + code, nameof(code));
        // Re-applying the language already in use does not raise Changed.
        if (current == code) return;

        // Set before Changed fires, so handlers already read the new Code.
        current = code;
        Changed?.Invoke();
    }

    /// Uses `code` on the current async flow until the result is disposed.
    public static IDisposable Scope(string code)
    {
        if (!Supported.Contains(code))
            throw new ArgumentException("unsupported language: " + code, nameof(code));

        // Scopes nest. Disposing restores the enclosing scope's code, so scopes must be disposed
        // in reverse order of creation.
        var previous = scoped.Value;
        scoped.Value = code;
        return new Restore(previous);
    }

    public static string L(string key)
    {
        var code = Code;
        // The source language never touches the resources, and an empty key is returned as is.
        if (code == SourceCode || string.IsNullOrEmpty(key)) return key;

        try
        {
            // A missing entry, or missing resources, yields the key itself.
            return resources.GetString(key, CultureInfo.GetCultureInfo(code)) ?? key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
        catch (MissingSatelliteAssemblyException)
        {
            return key;
        }
    }

    /// `L` with holes. A translation that does not format falls back to the source text.
    public static string Lf(string key, params object[] args)
    {
        var template = L(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }
        catch (FormatException) when (!ReferenceEquals(template, key))
        {
            return string.Format(CultureInfo.CurrentCulture, key, args);
        }
    }

    /// <summary>
    /// The list separator is itself a catalog entry, so it follows the language.
    /// </summary>
    public static string LList(IEnumerable<string> items) => string.Join(L("、"), items);

    public static IReadOnlyList<string> Supported { get; } = new[] { "zh-Hans", "zh-Hant", "en" };

    static readonly ResourceManager resources =
        new("Galvilia.Core.Localization.Strings", typeof(Loc).Assembly);

    static readonly AsyncLocal<string?> scoped = new();

    /// <summary>
    /// Until something is applied, the source language is in use.
    /// </summary>
    static volatile string current = "zh-Hans";

    sealed class Restore : IDisposable
    {
        readonly string? previous;

        public Restore(string? previous) => this.previous = previous;

        public void Dispose() => scoped.Value = previous;
    }
}
