/*
 * Asks for a preset name. The name box starts with a default name, and that text is selected on
 * load so typing replaces it. The caller reads PresetName after a true DialogResult.
 */
using Galvilia.App.Services;
using Galvilia.Core.Localization;
using System.Windows;
using System.Windows.Controls;

namespace Galvilia.App.Views;

/// <summary>Save current settings as a named preset.</summary>
public partial class SavePresetDialog : Window
{
    public SavePresetDialog()
    {
        InitializeComponent();
        NameBox.Text = Loc.L("我的设置");
        ThemeService.Attach(this);
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    public string PresetName => NameBox.Text.Trim();

    /// <summary>
    /// Because the name is trimmed, a name made only of spaces keeps Save disabled.
    /// </summary>
    void OnNameChanged(object sender, TextChangedEventArgs e) =>
        SaveButton.IsEnabled = PresetName.Length > 0;

    void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;
}
