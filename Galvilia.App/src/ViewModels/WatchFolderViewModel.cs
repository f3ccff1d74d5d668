using System.Windows;
using Galvilia.App.Localization;
using Galvilia.Core.Watch;

namespace Galvilia.App.ViewModels;

/// <summary>The watch folder as the window shows it; <see cref="StateChanged"/> follows the manager on the UI thread.</summary>
public sealed class WatchFolderViewModel : LocalizedObservable
{
    public WatchFolderViewModel(WatchFolderManager manager)
    {
        Manager = manager;
        // Watch callbacks come from background threads; the view is refreshed on the dispatcher.
        manager.Changed += () => (Application.Current?.Dispatcher)?.BeginInvoke(Refresh);
    }

    public WatchFolderManager Manager { get; }

    /// <summary>Opens the queue panel, where watched files are converted.</summary>
    public Action? OpenQueue { get; init; }

    /// <summary>Files seen in the workspace that are still being written.</summary>
    public int PendingCount => Manager.PendingCount;

    public string StatusText => Manager.StatusMessage;

    public event Action? StateChanged;

    /// <summary>Re-reads the manager's state, e.g. after a licence change that did not restart watching.</summary>
    public void Refresh()
    {
        OnPropertyChanged(string.Empty);
        StateChanged?.Invoke();
    }
}
