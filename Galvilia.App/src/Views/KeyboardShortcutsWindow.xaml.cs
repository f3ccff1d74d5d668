using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Galvilia.App.Services;
using Galvilia.Core.Integration;
using Galvilia.Core.Localization;

namespace Galvilia.App.Views;

/// The shortcut cheat-sheet.
/// Non-modal and single-instance: asking for it again lifts the same window rather than opening a copy.
public partial class KeyboardShortcutsWindow : Window
{
    private static KeyboardShortcutsWindow? instance;

    private KeyboardShortcutsWindow()
    {
        InitializeComponent();
        ThemeService.Attach(this);
        Fill();
        // The area names follow the display language while the window is open.
        LanguageService.Changed += Fill;
        // The static event would otherwise keep a closed window alive and keep refilling it.
        Closed += (_, _) => LanguageService.Changed -= Fill;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        // Clearing the field lets the next request build a new window, because a closed window
        // cannot be shown again.
        Closed += (_, _) => instance = null;
    }

    /// The catalogue spread over the two columns: the third area goes on the right, all others on the left.
    private void Fill()
    {
        var sections = KeyboardShortcutCatalog.Sections;
        // Index 2 is the third catalogue area. With fewer than three areas the right column stays
        // empty.
        RightColumn.ItemsSource = sections.Where((_, i) => i == KeyboardShortcutCatalog.SubtitleListSectionIndex).ToList();
        LeftColumn.ItemsSource = sections.Where((_, i) => i != KeyboardShortcutCatalog.SubtitleListSectionIndex).ToList();
    }

    /// Raise the existing window or open a new one owned by the given window when that one is loaded.
    public static void ShowOrActivate(Window? owner)
    {
        if (instance is null)
        {
            instance = new KeyboardShortcutsWindow();
            // An owner that is not loaded yet is skipped, and the window is centred on the screen
            // instead.
            if (owner is not null && owner.IsLoaded)
            {
                instance.Owner = owner;
            }
            else
            {
                instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            instance.Show();
        }
        // Activate alone does not restore a minimised window.
        if (instance.WindowState == WindowState.Minimized)
        {
            instance.WindowState = WindowState.Normal;
        }
        instance.Activate();
    }
}
