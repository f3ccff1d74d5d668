using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Services;

namespace Galvilia.App.ViewModels;

/// <summary>
/// The update pill: at start, when automatic checks are on and the last check is a day old or more,
/// asks the feed for a newer release. Installing downloads it and starts it at exit, at once when
/// nothing is running, else when the user closes the program.
/// </summary>
public partial class UpdateViewModel : ObservableObject
{
    static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    readonly Func<bool> isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUpdate))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private UpdateService.Release? available;

    /// <summary>True once the feed has offered a newer release.</summary>
    public bool HasUpdate => Available is not null;

    public UpdateViewModel(Func<bool> isBusy)
    {
        this.isBusy = isBusy;
        _ = CheckOnStartAsync();
    }

    async Task CheckOnStartAsync()
    {
        var settings = ThemeService.Settings ?? ThemeService.LoadSettings();
        if (!settings.AutoCheckUpdates) return;
        if (settings.LastUpdateCheckUtc is { } last && DateTimeOffset.UtcNow - last < CheckInterval) return;
        try
        {
            Available = await UpdateService.CheckAsync();
            settings.SetLastUpdateCheckUtc(DateTimeOffset.UtcNow);
            AppLog.Write("update", $"checked {UpdateService.FeedUrl}: {(Available is { } r ? r.Version : "up to date")}");
        }
        catch (Exception ex)
        {
            // A failed check is not recorded, so the next start asks again.
            AppLog.Warn("update", "check failed: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasUpdate))]
    private async Task InstallAsync()
    {
        if (Available is not { } release) return;
        try
        {
            await UpdateService.DownloadForExitAsync(release);
            // With conversions or a batch still running, the installer waits for the user to close.
            if (!isBusy()) Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", "download failed: " + ex.Message);
        }
    }
}
