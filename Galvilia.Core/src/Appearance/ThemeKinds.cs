using System.Collections.Generic;
using System.Linq;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Appearance;

/// <summary>
/// Stable serialized keys for <see cref="ThemeKind"/> (settings file
/// compatibility). Editing tokens must not change these keys.
/// </summary>
/// <devdocs>A theme key is a persisted contract: renaming or removing one orphans every user setting written with it.</devdocs>
public static class ThemeKinds
{
    /// <summary>
    /// Same value as the store's initial Theme, which the unknown-key error message names.
    /// </summary>
    public const ThemeKind Fallback = ThemeKind.SoftGray;

    /// <summary>
    /// Throws for any value outside the three listed, so a new ThemeKind member needs a key here
    /// before it can be saved.
    /// </summary>
    public static string Key(ThemeKind kind) => kind switch
    {
        ThemeKind.Light => "light",
        ThemeKind.Dark => "dark",
        ThemeKind.SoftGray => "softGray",
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <devdocs>Reads a persisted theme key; an unknown key yields null rather than failing.</devdocs>
    public static ThemeKind? Parse(string key)
        => All.Cast<ThemeKind?>().FirstOrDefault(k => Key(k!.Value) == key);

    /// <summary>
    /// Parse searches only this list, so a theme missing here can never be loaded even if it has a
    /// key.
    /// </summary>
    public static IReadOnlyList<ThemeKind> All { get; } =
        new[] { ThemeKind.Light, ThemeKind.Dark, ThemeKind.SoftGray };

    /// <devdocs>Display name is UI copy, localized at read time; never persisted.</devdocs>
    public static string DisplayName(ThemeKind kind) => kind switch
    {
        ThemeKind.Light => Loc.L("浅色"),
        ThemeKind.Dark => Loc.L("深色"),
        ThemeKind.SoftGray => Loc.L("柔和灰"),
        _ => kind.ToString(),
    };
}

/// <summary>The app's colour themes; persisted through <see cref="ThemeKinds.Key"/>.</summary>
public enum ThemeKind
{
    Light,
    Dark,
    SoftGray,
}
