using System.Windows;
using Galvilia.App.Localization;
using Galvilia.Core.Licensing;

namespace Galvilia.App.ViewModels;

/// <summary>The licence state as the window shows it; follows <see cref="LicenseManager.Changed"/> on the UI thread.</summary>
public sealed class LicenseViewModel : LocalizedObservable
{
    public LicenseViewModel(LicenseManager manager)
    {
        Manager = manager;
        // The manager may report from a background thread; bindings are refreshed on the dispatcher.
        manager.Changed += () => (Application.Current?.Dispatcher)?.BeginInvoke(() => OnPropertyChanged(string.Empty));
    }

    public LicenseManager Manager { get; }

    public bool HasProAccess => Manager.HasProAccess;

    /// <summary>Title-bar pill: "Pro", the trial's days left, or the call to activate.</summary>
    public string PillLabel => LicenseText.PillLabel(Manager.IsPro, Manager.IsTrialActive, Manager.TrialDaysRemaining);
}
