/*
 * Modal countdown shown before shutting down. A one-second DispatcherTimer lowers the remaining
 * seconds and refreshes the text, and at zero it returns true. The shutdown-now button also
 * returns true. The timer runs only between Loaded and Closed.
 */
using System.Windows;
using System.Windows.Threading;
using Galvilia.App.Services;
using Galvilia.Core.Localization;

namespace Galvilia.App.Views;

public partial class ShutdownCountdownWindow : Window
{
    private readonly DispatcherTimer timer = new() { Interval = System.TimeSpan.FromSeconds(1) };
    private int remaining;

    public ShutdownCountdownWindow(int seconds, Window owner)
    {
        InitializeComponent();
        if (owner is not null)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        ThemeService.Attach(this);
        remaining = seconds;
        UpdateText();
        timer.Tick += (_, _) =>
        {
            remaining--;
            // With seconds = 3, the ticks show 2 and 1, and the third tick closes the window. A
            // value of 0 or less closes the window on the first tick.
            if (remaining <= 0)
            {
                timer.Stop();
                DialogResult = true; // Times up — carry on to shutting down.
            }
            else
            {
                UpdateText();
            }
        };
        // Starting on Loaded keeps the countdown from running before the window is visible.
        Loaded += (_, _) => timer.Start();
        // Stopping the timer on close keeps a later tick from setting DialogResult on a closed
        // window.
        Closed += (_, _) => timer.Stop();
    }

    private void UpdateText() => CountdownText.Text = Loc.Lf("{0} 秒后关机。要继续用电脑，请点「取消关机」。", remaining);

    private void OnShutdownNow(object sender, RoutedEventArgs e)
    {
        timer.Stop();
        DialogResult = true;
    }
}
