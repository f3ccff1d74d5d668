using System.Linq;
using System.Windows;
using Galvilia.App.Services;

namespace Galvilia.App.Views;

/// <summary>
/// A themed modal dialog replacing MessageBox.
/// </summary>
public partial class ThemedDialog : Window
{
    /// <summary>
    /// Builds the dialog in one of two modes: yes/no shows both answer buttons and hides OK, notice
    /// mode shows only OK.
    /// </summary>
    private ThemedDialog(string message, string title, bool yesNo)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        YesButton.Visibility = NoButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
        OkButton.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;

        // Enter = the safe button, Escape = cancel — never the destructive one by accident.
        var safe = yesNo ? NoButton : OkButton;
        safe.IsDefault = safe.IsCancel = true;

        // Owner: the active window, else MainWindow — and only once it is loaded.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current.MainWindow;
        // Owning a window that is this dialog or not yet loaded is skipped; the dialog centres on
        // screen instead.
        if (owner != null && owner != this && owner.IsLoaded) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        ThemeService.Attach(this);
        // Focus goes to the safe button once loaded, so a stray key press lands on No or OK rather
        // than Yes.
        Loaded += (_, _) => (yesNo ? NoButton : OkButton).Focus();
    }

    /// <summary>
    /// Both Yes and OK close with true; No has no handler and closes through IsCancel, so Confirm
    /// reads it as false.
    /// </summary>
    private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>Ask a question; true = Yes.</summary>
    public static bool Confirm(string message, string title)
    {
        // ShowDialog returns null when closed from the title bar, which compares unequal to true
        // and counts as No.
        bool answer = new ThemedDialog(message, title, yesNo: true).ShowDialog() == true;
        AppLog.Write("dialog", $"confirm '{title}': {message} -> {(answer ? "yes" : "no")}");
        return answer;
    }

    /// <summary>Show a one-button warning/notice.</summary>
    public static void Warn(string message, string title)
    {
        // The notice is logged before showing, so the entry exists even while the modal is still
        // open.
        AppLog.Warn("dialog", $"shown '{title}': {message}");
        new ThemedDialog(message, title, yesNo: false).ShowDialog();
    }
}
