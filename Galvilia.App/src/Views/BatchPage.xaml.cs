/*
 * Handles files dropped on the batch subtitles tab: a drag offers a copy only when it carries a
 * file drop, and a drop hands its paths to the batch view model.
 */
using System.Windows;
using System.Windows.Controls;
using Galvilia.App.ViewModels;

namespace Galvilia.App.Views;

/// <summary>The batch subtitles tab; files and folders dropped on it join the batch.</summary>
public partial class BatchPage : UserControl
{
    public BatchPage() => InitializeComponent();

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Empty drops, drops without file paths and drops before a batch view model is bound do
        // nothing.
        if (DataContext is BatchSubtitleViewModel vm && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            await vm.AcceptDroppedAsync(paths);
    }
}
