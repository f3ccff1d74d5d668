using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Galvilia.Core.Localization;

namespace Galvilia.App.Services;

/// <summary>
/// Applies the language: the <see cref="Loc"/> table and Galvilia's own resources are the data, and the UI culture follows.
/// The Windows language list is read through GetUserPreferredUILanguages rather than the CLR's single default culture so the chain can be ordered and
/// logged.
/// </summary>
public static class LanguageService
{
    /// <summary>
    /// MUI_LANGUAGE_NAME: the list comes back as names like "en-US" rather than numeric language
    /// ids.
    /// </summary>
    const uint MuiLanguageName = 0x00000008;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetUserPreferredUILanguages")]
    private static extern bool GetUserPreferredUILanguages(uint flags, out uint numLanguages, [Out] char[]? buffer, ref uint bufferSize);

    public static AppLanguage Selected { get; private set; }

    public static event Action? Changed;

    public static void Initialize()
    {
        // Read from the theme settings file, which stores the language alongside the theme.
        Selected = ThemeService.LoadSettings().Language;
        var system = PreferredUiLanguages();
        Loc.Apply(Selected, system);
        ApplyUiCulture();
        AppLog.Write("settings", $"language={AppLanguages.Key(Selected)} resolved={Loc.Code} system=[{string.Join(",", system)}]");
    }

    /// <summary>Switches the language and rebuilds everything the table fed: the views in <see cref="Changed"/>, and the shell text.</summary>
    public static void Apply(AppLanguage language)
    {
        // Comparing the selection, not the resolved table, so picking "system" then a language it
        // resolves to still gets saved.
        if (language == Selected)
        {
            return;
        }
        Selected = language;
        var settings = ThemeService.LoadSettings();
        settings.SetLanguage(language);
        if (settings.LastError is { } saveError)
        {
            AppLog.Write("settings", $"{AppPaths.SettingsFile}: {saveError}");
        }
        // A different selection can resolve to the same table, in which case nothing is rebuilt.
        var before = Loc.Code;
        Loc.Apply(language, PreferredUiLanguages());
        ApplyUiCulture();
        AppLog.Write("settings", $"language -> {AppLanguages.Key(language)} (resolved {before} -> {Loc.Code})");
        if (before != Loc.Code)
        {
            // Only a change in the resolved table needs anything rebuilt.
            Changed?.Invoke();
            ShellTextSync.SyncInBackground();
        }
    }

    static void ApplyUiCulture()
    {
        var culture = Loc.Culture;
        // The default covers threads created later; the current thread is set explicitly because
        // it already exists.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// Windows UI language list in preference order, most preferred first; the installed UI culture when the list cannot be read.
    /// </summary>
    public static IReadOnlyList<string> PreferredUiLanguages()
    {
        try
        {
            uint n = 0;
            uint size = 0;
            // First call with a null buffer only reports the size needed, in characters including
            // the terminators.
            if (GetUserPreferredUILanguages(MuiLanguageName, out n, null, ref size) && size > 0)
            {
                var buffer = new char[size];
                if (GetUserPreferredUILanguages(MuiLanguageName, out n, buffer, ref size))
                {
                    // The buffer is a NUL-separated list ending in a double NUL, so empty entries
                    // are dropped.
                    var list = new string(buffer, 0, (int)size).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                    if (list.Length > 0)
                    {
                        return list;
                    }
                }
            }
        }
        catch (Exception e)
        {
            AppLog.Write("settings", $"GetUserPreferredUILanguages failed: {e.Message}");
        }
        // Always a one-entry list, so callers never get an empty chain.
        return new[] { CultureInfo.InstalledUICulture.Name };
    }
}
