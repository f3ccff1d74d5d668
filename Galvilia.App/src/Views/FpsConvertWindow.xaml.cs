/*
 * A modal dialog that rescales the document's cue times by the ratio between a source and a target
 * frame rate. Both combo boxes list the same presets, and choosing Custom shows a text box that is
 * parsed instead. Refresh shows the factor and where the last cue end would move, or a hint when
 * either rate is unusable. OnApply passes the factor to the view model and closes with a true
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

public partial class FpsConvertWindow : Window
{
    readonly SubtitleViewModel vm;
    /// <summary>
    /// Keeps change events raised while the combo boxes are filled and preselected from calling
    /// Refresh before the constructor finishes.
    /// </summary>
    bool loading = true;

    public FpsConvertWindow(SubtitleViewModel vm, Window? owner)
    {
        InitializeComponent();
        this.vm = vm;

        foreach (var preset in FrameRates.All)
        {
            void add(ComboBox box) => box.Items.Add(new ComboBoxItem
            {
                Content = FrameRates.DisplayName(preset),
                Tag = preset,
            });
            add(SourceBox);
            add(TargetBox);
        }
        SourceBox.SelectedIndex = FrameRates.All.ToList().IndexOf(FrameRatePreset.Fps25);
        TargetBox.SelectedIndex = FrameRates.All.ToList().IndexOf(FrameRatePreset.Fps23976);
        CountText.Text = Loc.Lf("{0} 行（全部）", vm.Document.Cues.Count);

        // An owner that is not loaded yet is not used, and the dialog is centred on the screen
        // instead.
        if (owner is { IsLoaded: true }) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ThemeService.Attach(this);

        loading = false;
        Refresh();
    }

    static FrameRatePreset Preset(ComboBox box)
        => (box.SelectedItem as ComboBoxItem)?.Tag is FrameRatePreset p ? p : FrameRatePreset.Custom;

    double? SourceFps => Preset(SourceBox) is var p && p != FrameRatePreset.Custom
        ? FrameRates.Fps(p)
        : FrameRates.ParseCustom(SourceCustom.Text);

    double? TargetFps => Preset(TargetBox) is var p && p != FrameRatePreset.Custom
        ? FrameRates.Fps(p)
        : FrameRates.ParseCustom(TargetCustom.Text);

    /// <summary>
    /// Null when either rate is missing or its custom text fails to parse.
    /// </summary>
    double? Factor => SourceFps is { } from && TargetFps is { } to
        ? FrameRates.Factor(from, to)
        : null;

    void OnChanged(object sender, RoutedEventArgs e) { if (!loading) Refresh(); }

    void Refresh()
    {
        SourceCustom.Visibility = Preset(SourceBox) == FrameRatePreset.Custom ? Visibility.Visible : Visibility.Collapsed;
        TargetCustom.Visibility = Preset(TargetBox) == FrameRatePreset.Custom ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;

        var factor = Factor;
        FactorText.Visibility = LastEndText.Visibility = CountText.Visibility =
            factor is null ? Visibility.Collapsed : Visibility.Visible;
        foreach (var row in PreviewPanel.Children.OfType<DockPanel>())
            row.Visibility = factor is null ? Visibility.Collapsed : Visibility.Visible;
        PreviewHint.Visibility = factor is null ? Visibility.Visible : Visibility.Collapsed;
        if (factor is { } f)
        {
            var end = vm.Document.LastCueEnd;
            FactorText.Text = $"× {f:0.000000}";
            // Example: factor 1.5 shows a last end at 10 s moving to 15 s.
            LastEndText.Text = $"{CueTime.SrtTimestamp(end)}  →  {CueTime.SrtTimestamp(end * f)}";
        }

        // OK stays disabled for an unknown factor, for a factor of exactly 1, and for a document
        // without cues.
        OkButton.IsEnabled = factor is not (null or 1) && vm.Document.HasCues;
    }

    void OnApply(object sender, RoutedEventArgs e)
    {
        if (Factor is not { } factor)
        {
            ErrorText.Text = Loc.Lf("帧率要填 {0:0} 到 {1:0} 之间的数字", FrameRates.MinFps, FrameRates.MaxFps);
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // A zero result from ScaleTimes is reported as the two rates being equal, and the dialog
        // stays open.
        if (vm.ScaleTimes(factor) == 0)
        {
            ErrorText.Text = Loc.L("两个帧率一样，时间轴不需要改动");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }
}
