using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Galvilia.App.ViewModels;

namespace Galvilia.App.Views;

public partial class HomePage : UserControl
{
    // The decorative wave under the logo: 36 bars, centre ones taller.
    private static readonly double[] WaveHeights =
    [
        6, 10, 16, 22, 14, 8, 12, 20, 26, 18, 10, 6,
        9, 15, 24, 30, 22, 13, 9, 16, 26, 20, 12, 7,
        12, 19, 25, 16, 9, 6, 11, 17, 23, 15, 8, 5,
    ];

    // The home page: three entry cards.
    public HomePage()
    {
        InitializeComponent();
        // Fills the Wave panel that InitializeComponent has created, so it must come after it.
        BuildWave();
    }

    private MainViewModel? Main => DataContext as MainViewModel;
    // The cards are direct flows; «批量字幕» (BatchSubtitles) reaches the Subtitles workbench in batch mode.
    private AppMode ModeOf(object sender) => ReferenceEquals(sender, CardSubtitles) ? AppMode.Subtitles
        : ReferenceEquals(sender, CardBatch) ? AppMode.BatchSubtitles : AppMode.Convert;

    /// <summary>
    /// Does nothing while the DataContext is not a MainViewModel.
    /// </summary>
    private void OnCardClick(object sender, RoutedEventArgs e) => Main?.EnterFromHome(ModeOf(sender));

    private void OnCardDragEnter(object sender, DragEventArgs e)
    {
        // Only switch the card's drag style when the drag contains files.
        bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
        // A drag without files leaves the Tag alone. Only a drag with files turns on the drop
        // style.
        if (hasFile) ((FrameworkElement)sender).Tag = "drop";
        e.Effects = hasFile ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnCardDragOver(object sender, DragEventArgs e)
    {
        // DragOver must state the effect again on every move, or the cursor falls back to no-drop
        // while it is over the card.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnCardDragLeave(object sender, DragEventArgs e)
    {
        ((FrameworkElement)sender).Tag = "";
        e.Handled = true;
    }

    // A dropped file enters the card's flow with that file — EnterFromHomeWithFilesAsync prefills the work area with it.
    private async void OnCardDrop(object sender, DragEventArgs e)
    {
        ((FrameworkElement)sender).Tag = "";   // Reset the drag styles.
        e.Handled = true;
        // A drop with no view model, no file list or an empty list does nothing. The card style is
        // already reset by then, so nothing is left highlighted.
        if (Main is not { } vm || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length <= 0)
        {
            return;
        }
        await vm.EnterFromHomeWithFilesAsync(ModeOf(sender), paths);
    }

    // The decorative 36-bar wave under the logo. The centre bars (14–23) are in the warning colour; the rest use
    // ControlPressed, all with a 1.5 corner radius.
    private void BuildWave()
    {
        for (var i = 0; i < WaveHeights.Length; i++)
        {
            var bar = new Rectangle
            {
                Height = WaveHeights[i],
                RadiusX = 1.5,
                RadiusY = 1.5,
                Margin = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // Indices 13 to 22 are the ten bars from the fourteenth to the twenty-third. The brush
            // goes in by resource reference, so a theme switch recolours the bars without
            // rebuilding them.
            bar.SetResourceReference(Shape.FillProperty, i >= 13 && i <= 22 ? "Warning" : "ControlPressed");
            Wave.Children.Add(bar);
        }
    }
}
