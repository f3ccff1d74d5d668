using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galvilia.App.ViewModels;

namespace Galvilia.App.Views;

/// <summary>
/// The Convert and Player tabs. Keeps the file list's selection and the view model's in step both
/// ways, and plays the focused file.
/// </summary>
public partial class ConvertPage : UserControl
{
    private ConvertViewModel? vm;
    // Set while the view model's selection is copied onto the list, so it isn't reported back.
    private bool syncingSelection;

    public ConvertPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Preview.FileDropped += async path => { if (vm is { IsScanning: false }) await vm.ImportAsync([path]); };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (vm is not null)
        {
            vm.SelectionRequested -= ApplySelection;
            vm.PropertyChanged -= OnVmPropertyChanged;
        }
        vm = e.NewValue as ConvertViewModel;
        if (vm is null) return;
        vm.SelectionRequested += ApplySelection;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConvertViewModel.Focused) || vm is null) return;
        if (vm.Focused is { } item) Preview.Open(item.Path);
        else Preview.Close();
    }

    private void ApplySelection(IReadOnlyList<MediaItemViewModel> items)
    {
        syncingSelection = true;
        try
        {
            FileList.SelectedItems.Clear();
            foreach (var item in items) FileList.SelectedItems.Add(item);
            FileList.SetAnchor(items.FirstOrDefault());
            if (items.Count > 0) FileList.ScrollIntoView(items[0]);
        }
        finally { syncingSelection = false; }
        // The list raises no change for a selection it already had, so the view model hears it here.
        vm?.SetSelection(items, items.FirstOrDefault()!);
    }

    private void OnFileSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSelection || vm is null) return;
        var clicked = e.AddedItems.Count > 0 ? e.AddedItems[^1] as MediaItemViewModel : null;
        vm.SetSelection(FileList.SelectedItems.Cast<MediaItemViewModel>().ToList(), clicked!);
    }

    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileList.SelectedItem is MediaItemViewModel item && vm is not null)
        {
            vm.FocusPreviewCommand.Execute(item);
            Preview.Play();
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (vm is null || vm.IsScanning || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        await vm.ImportAsync(paths);
    }
}
