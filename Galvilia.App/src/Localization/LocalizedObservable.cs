using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.App.Services;

namespace Galvilia.App.Localization;

/// <summary>
/// An observable object whose texts follow the interface language: when <see cref="LanguageService.Changed"/>
/// fires, <see cref="OnLanguageChanged"/> runs and then every binding is refreshed. Instances are held
/// weakly, so a row that is dropped is not kept alive by the language event.
/// </summary>
public abstract class LocalizedObservable : ObservableObject
{
    static readonly List<WeakReference<LocalizedObservable>> live = [];
    static int sweepAt = 256;

    static LocalizedObservable() => LanguageService.Changed += Broadcast;

    protected LocalizedObservable()
    {
        lock (live)
        {
            // Dead entries are swept as the list doubles, so a long session that makes many rows
            // does not keep growing it.
            if (live.Count >= sweepAt)
            {
                live.RemoveAll(w => !w.TryGetTarget(out _));
                sweepAt = Math.Max(256, live.Count * 2);
            }
            live.Add(new(this));
        }
    }

    /// <summary>Re-renders texts the object keeps; computed properties are refreshed afterwards anyway.</summary>
    protected virtual void OnLanguageChanged()
    {
    }

    static void Broadcast()
    {
        List<LocalizedObservable> alive = [];
        lock (live)
        {
            live.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in live)
                if (w.TryGetTarget(out var o)) alive.Add(o);
        }
        foreach (var o in alive)
        {
            o.OnLanguageChanged();
            // An empty name tells WPF that every property may have changed.
            o.OnPropertyChanged(string.Empty);
        }
    }
}
