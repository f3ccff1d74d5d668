using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvilia.Core.Appearance;

namespace Galvilia.App.Services;

/// <summary>
/// The interface theme: the token brushes of the chosen <see cref="ThemeKind"/> (Themes/*.xaml) and the
/// shared styles (Themes/Controls.xaml) merged into the application resources, so
/// <c>DynamicResource</c> and <see cref="Brush"/> follow a theme switch. Owns the settings store the
/// theme is kept in.
/// </summary>
public static class ThemeService
{
    static ResourceDictionary? resources;
    static ResourceDictionary? themeDictionary;

    /// <summary>The settings store, once <see cref="Initialize"/> or <see cref="LoadSettings"/> has read it.</summary>
    public static AppSettingsStore? Settings { get; private set; }

    /// <summary>Raised after the theme's brushes have been swapped.</summary>
    public static event Action? Changed;

    /// <summary>The one store of the settings file, read on first use, so every save goes through the same copy.</summary>
    public static AppSettingsStore LoadSettings() => Settings ??= new(AppPaths.SettingsFile);

    /// <summary>Merges the shared styles and the saved theme into <paramref name="appResources"/>; a second call does nothing.</summary>
    public static void Initialize(ResourceDictionary appResources)
    {
        if (resources is not null) return;
        resources = appResources;
        Settings = LoadSettings();
        if (Settings.LastError is { } error) AppLog.Write("settings", $"{AppPaths.SettingsFile}: {error}");
        resources.MergedDictionaries.Add(Load("Controls"));
        Apply(Settings.Theme);
    }

    /// <summary>Switches to <paramref name="kind"/>, saves it and raises <see cref="Changed"/>.</summary>
    public static void Apply(ThemeKind kind)
    {
        if (resources is null) return;
        var next = Load(kind.ToString());
        if (themeDictionary is not null) resources.MergedDictionaries.Remove(themeDictionary);
        resources.MergedDictionaries.Add(next);
        themeDictionary = next;
        Settings?.SetTheme(kind);
        AppLog.Write("settings", "theme=" + ThemeKinds.Key(kind));
        Changed?.Invoke();
    }

    /// <summary>The current brush of a theme token; transparent before <see cref="Initialize"/> or for an unknown token.</summary>
    public static Brush Brush(string token) => resources?[token] as Brush ?? Brushes.Transparent;

    /// <summary>Gives a window the theme's background and text colour, following later theme switches.</summary>
    public static void Attach(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, "WindowBg");
        window.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
    }

    static ResourceDictionary Load(string name) =>
        new() { Source = new Uri($"pack://application:,,,/Galvilia;component/src/Themes/{name}.xaml", UriKind.Absolute) };
}
