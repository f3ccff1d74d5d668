/*
 * Holds the fixed choice lists for the remux audio policy and the audio pick. Each label is a
 * delegate calling CoreLoc.L, so the text is produced when asked for rather than fixed at type
 * load. The file also holds the sidebar filter and the handlers that re-raise item-count
 * properties. Every queue change, collection change or job completion ends in
 * RefreshQueueBindings.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Galvilia.App.Localization;
using Galvilia.Core.Convert;
using Galvilia.Core.Queue;
using CoreLoc = Galvilia.Core.Localization.Loc;

namespace Galvilia.App.ViewModels;

public partial class ConvertViewModel
{
    private static readonly IReadOnlyList<Choice<RemuxAudioPolicy>> AllAudioPolicies =
    [
        new(RemuxAudioPolicy.All, () => CoreLoc.L("全部保留")),
        new(RemuxAudioPolicy.DefaultOnly, () => CoreLoc.L("只保留默认音轨")),
        new(RemuxAudioPolicy.None, () => CoreLoc.L("不保留音轨")),
        new(RemuxAudioPolicy.Custom, () => CoreLoc.L("逐条勾选")),
    ];

    private static readonly IReadOnlyList<Choice<AudioPick>> AllAudioPicks =
    [
        new(AudioPick.Default, () => CoreLoc.L("默认音轨")),
        new(AudioPick.Ordinal, () => CoreLoc.L("按序号挑选")),
        new(AudioPick.Explicit, () => CoreLoc.L("指定音轨…")),
    ];

    /// <summary>
    /// An item passes when the search box is blank or its file name contains the trimmed search
    /// text, ignoring case. Anything that is not a MediaItemViewModel fails. For example, the
    /// search " clip " matches "MyClip.mkv".
    /// </summary>
    private bool FilterItem(object? o) =>
        o is MediaItemViewModel m && (
            string.IsNullOrWhiteSpace(SearchText) ||
            m.FileName.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase));

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ShowConvertEmpty));
        OnPropertyChanged(nameof(ShowPlayerEmpty));
        OnPropertyChanged(nameof(ShowSelectHint));
        OnPropertyChanged(nameof(SidebarHeader));
    }

    private void OnQueuePropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        RefreshQueueBindings();

    private void OnQueueCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RefreshQueueBindings();

    private void OnQueueJobCompleted(QueueJob job)
    {
        // A job that finishes while the panel is open is marked viewed at once, before the
        // bindings refresh.
        if (IsQueuePanelOpen) Queue.MarkViewed();
        RefreshQueueBindings();
    }
}
