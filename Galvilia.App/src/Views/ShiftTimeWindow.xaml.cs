/*
 * Dialog that moves the times of subtitle lines, either to a new start time or by a signed offset.
 * The constructor builds one radio button per time-shift target and disables any target whose line
 * count in the document is zero. It preselects Selected when there are selected lines, and
 * otherwise All. OnModeChanged switches which input is editable. OnApply parses the typed time,
 * asks the view model to shift the chosen lines, and closes the dialog only if at least one line
 * moved; otherwise it shows an inline error and stays open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

public partial class ShiftTimeWindow : Window
{
    /// <summary>
    /// Supplies the per-target line counts through its document and performs the shift itself.
    /// </summary>
    private readonly SubtitleViewModel vm;
    /// <summary>
    /// Kept apart from TargetChoices.Children so that preselection and Target can read each
    /// button's Tag as a TimeShiftTarget.
    /// </summary>
    private readonly List<RadioButton> targetButtons = new();

    public ShiftTimeWindow(SubtitleViewModel vm, Window owner)
    {
        InitializeComponent();
        this.vm = vm;

        foreach (var target in TimeShiftTargets.All)
        {
            // The count decides enabled state, opacity and tooltip, so a target with no matching
            // lines cannot be picked.
            var count = vm.Document.TimeShiftIndices(target).Count;
            var button = new RadioButton
            {
                Content = TimeShiftTargets.DisplayName(target),
                GroupName = "Target",
                Tag = target,
                IsEnabled = count > 0,
                Opacity = count > 0 ? 1.0 : 0.45,
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = count > 0 ? Loc.Lf("这次会改动 {0} 行", count) : Loc.L("当前没有符合这个范围的字幕行"),
            };
            // Without this, a disabled target would not show the tooltip that explains why it is
            // unavailable.
            ToolTipService.SetShowOnDisabled(button, true);
            AutomationProperties.SetName(button, TimeShiftTargets.DisplayName(target));
            AutomationProperties.SetAutomationId(button, "Target_" + target);
            // Only enabled buttons can be checked by the user, so any check here means a usable
            // target exists.
            button.Checked += (_, _) => OkButton.IsEnabled = true;
            targetButtons.Add(button);
            TargetChoices.Children.Add(button);
        }

        // Prefer the selected lines when there are any, otherwise all lines.
        var first = vm.Document.TimeShiftIndices(TimeShiftTarget.Selected).Count > 0
            ? TimeShiftTarget.Selected
            : TimeShiftTarget.All;
        foreach (var button in targetButtons)
        {
            if ((TimeShiftTarget)button.Tag == first)
            {
                button.IsChecked = true;
            }
        }
        // Preselection can check a disabled button, for example All when the document is empty; OK
        // then stays off.
        OkButton.IsEnabled = targetButtons.Any(b => b.IsChecked == true && b.IsEnabled);

        // WPF rejects an owner that has not been shown yet, so an unloaded owner falls back to
        // centring on screen.
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        ThemeService.Attach(this);
        // Applies the enabled state that matches the mode radio set in XAML, now that the boxes
        // exist.
        OnModeChanged(this, new RoutedEventArgs());
        // Focus is deferred until the window has loaded, and the text is selected so that typing
        // replaces it.
        Loaded += (_, _) =>
        {
            NewStartBox.Focus();
            NewStartBox.SelectAll();
        };
    }

    /// <summary>
    /// Falls back to All when nothing is checked, which only happens if no target button exists.
    /// </summary>
    private TimeShiftTarget Target =>
        targetButtons.FirstOrDefault(b => b.IsChecked == true)?.Tag is TimeShiftTarget t ? t : TimeShiftTarget.All;

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        if (NewStartBox is null || OffsetBox is null) return; // fires once while the window is still building itself
        var newStart = NewStartRadio.IsChecked == true;
        NewStartBox.IsEnabled = newStart;
        // The offset box and both sign radios are used only in offset mode, so they share one
        // enabled state.
        OffsetBox.IsEnabled = PlusRadio.IsEnabled = MinusRadio.IsEnabled = !newStart;
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        var target = Target;
        int moved;
        if (NewStartRadio.IsChecked == true)
        {
            // A null parse result means the text is invalid; the dialog stays open for correction.
            if (CueTime.Parse(NewStartBox.Text) is not { } time)
            {
                ShowError(Loc.L("时间格式不对，请写成 00:00:00,000、12.5 或 1:30"));
                return;
            }
            moved = vm.ShiftTimesToNewStart(target, time);
        }
        else
        {
            if (CueTime.Parse(OffsetBox.Text) is not { } amount)
            {
                ShowError(Loc.L("时间格式不对，请写成 00:00:00,000、12.5 或 1:30"));
                return;
            }
            // The minus radio passes the negated parsed amount instead of a separate subtract
            // call.
            moved = vm.ShiftTimes(target, MinusRadio.IsChecked == true ? -amount : amount);
        }
        // Zero moved lines counts as failure, so the dialog is not closed as successful.
        if (moved == 0)
        {
            ShowError(Loc.L("没有字幕被移动"));
            return;
        }
        // Setting DialogResult closes the modal dialog and returns true to the caller.
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
