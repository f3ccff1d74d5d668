using Galvilia.Core.Localization;

namespace Galvilia.App.Localization;

/// <summary>Looks a source-language string up in the current language: <c>"…".L()</c> is <see cref="Loc.L"/>.</summary>
public static class LocExtensions
{
    public static string L(this string key) => Loc.L(key);

    public static string Lf(this string key, params object[] args) => Loc.Lf(key, args);
}
