/*
 * Shows one local model as a WPF row: name, total size, a state icon, a progress bar and a detail
 * line. The constructor builds the layout once and then calls Refresh. Refresh reads the model's
 * current status from the shared LocalModelStore on each call, so callers must call it again
 * whenever status, theme or Actions contents change. Callers put their own controls into Actions,
 * and the row only shows or hides that panel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.Core.Localization;
using Galvilia.Core.LocalAI;

namespace Galvilia.App.Views;

/// <summary>两个本地功能都要展示同一个模型的状态，共享元素但不共享控件实例。</summary>
public sealed class LocalModelRowView : StackPanel
{
    private readonly TextBlock icon = new()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 1, 7, 0)
    };

    private readonly TextBlock name = new()
    {
        FontSize = 12.5,
        FontWeight = System.Windows.FontWeights.Medium,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap
    };

    private readonly TextBlock size = new()
    {
        FontSize = Theme.FS_115,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0)
    };

    /// <summary>
    /// With Maximum at 1, Value takes the raw progress fraction directly without any scaling.
    /// </summary>
    private readonly ProgressBar bar = new() { Height = 4, Maximum = 1, Margin = new Thickness(0, 5, 0, 0) };

    private readonly TextBlock detail = new()
    {
        FontSize = Theme.FS_11,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0)
    };

    private readonly TextBlock percent = new()
    {
        FontSize = Theme.FS_11,
        Margin = new Thickness(8, 3, 0, 0)
    };

    public LocalModelId Model { get; }
    /// <summary>
    /// Actions is shown only if it had children at the last Refresh, so add children before calling
    /// Refresh again.
    /// </summary>
    public StackPanel Actions { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0)
    };

    /// <summary>行尾磁盘占用两处一致，本机识别 tab 没有这个区分才更干净。</summary>
    public bool ShowsDiskUsage { get; init; } = true;

    public LocalModelRowView(LocalModelId model)
    {
        Model = model;
        Margin = new Thickness(0, 0, 0, 10);

        // Docked children claim space in the order they are added, so Actions sits at the far
        // right with size to its left, and name, added last and undocked, fills what remains.
        var top = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(Actions, Dock.Right);
        DockPanel.SetDock(size, Dock.Right);
        top.Children.Add(icon);
        top.Children.Add(Actions);
        top.Children.Add(size);
        top.Children.Add(name);
        Children.Add(top);
        Children.Add(bar);

        var bottom = new DockPanel();
        DockPanel.SetDock(percent, Dock.Right);
        bottom.Children.Add(percent);
        bottom.Children.Add(detail);
        Children.Add(bottom);

        // 选择器探测和本页轮询都按 key 找行，改显示文案不能把它们的 UIA 名字打碎。
        AutomationProperties.SetAutomationId(detail, "ModelRowDetail_" + LocalModels.Key(model));
        AutomationProperties.SetAutomationId(name, "ModelRowName_" + LocalModels.Key(model));
        // Init-only properties are assigned after the constructor returns, so this first Refresh
        // always runs with ShowsDiskUsage still true.
        Refresh();
    }

    public void Refresh()
    {
        var status = LocalModelStore.Shared.GetStatus(Model);
        name.Text = LocalModels.DisplayName(Model);
        name.Foreground = ThemeService.Brush("TextPrimary");
        size.Foreground = ThemeService.Brush("TextTertiary");
        percent.Foreground = ThemeService.Brush("TextTertiary");
        size.Text = LocalModels.FormatBytes(LocalModels.TotalBytes(Model));
        Actions.Visibility = Actions.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        (icon.Text, icon.Foreground) = status.State switch
        {
            LocalModelStore.State.Downloaded => ("\uE73E", ThemeService.Brush("Success")),
            LocalModelStore.State.Downloading => ("\uE896", ThemeService.Brush("Accent")),
            LocalModelStore.State.Failed => ("\uE7BA", ThemeService.Brush("Danger")),
            _ => ("\uE896", ThemeService.Brush("TextTertiary"))
        };

        var downloading = status.State == LocalModelStore.State.Downloading;
        bar.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        percent.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        if (downloading)
        {
            var progress = status.Progress;
            bar.Value = progress.Fraction;
            // Floor keeps the label from reaching 100% early: a fraction of 0.996 gives 99.6,
            // which floors to 99%.
            percent.Text = $"{(int)Math.Floor(progress.Fraction * 100)}%";
            // A progress notice replaces the done/total byte counts and switches the detail line
            // to the warning colour.
            detail.Text = progress.Notice
                          ?? LocalModels.FormatBytesPrecise(progress.DoneBytes)
                          + " / " + LocalModels.FormatBytesPrecise(progress.TotalBytes);
            detail.Foreground = ThemeService.Brush(progress.Notice == null ? "TextTertiary" : "Warning");
        }
        else
        {
            // Downloaded models skip the disk query, so onDisk stays 0 and the summary is shown; a
            // model that is not downloaded but has bytes on disk gets the resume message.
            var onDisk = ShowsDiskUsage && status.State != LocalModelStore.State.Downloaded
                ? LocalModels.BytesOnDisk(Model)
                : 0;
            // An unavailable reason wins over both the partial-download text and the summary. It
            // is looked up again on the next line to pick the colour.
            detail.Text = LocalModels.UnavailableReason(Model) ?? (onDisk > 0
                ? Loc.Lf("已下载 {0} / {1}，可以接着下", LocalModels.FormatBytesPrecise(onDisk),
                    LocalModels.FormatBytesPrecise(LocalModels.TotalBytes(Model)))
                : LocalModels.Summary(Model));
            detail.Foreground = ThemeService.Brush(LocalModels.UnavailableReason(Model) == null ? "TextTertiary" : "Warning");
        }

        // The accessible name includes the state enum's name, so it changes as the download
        // progresses, while the automation ids stay fixed per model key.
        AutomationProperties.SetName(this, $"{name.Text} {size.Text} {status.State}");
    }
}
