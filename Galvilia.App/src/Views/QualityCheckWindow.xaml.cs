/*
 * Shows the quality-check results for the current subtitle document. The constructor reads the
 * document's issue list once and tallies it per check through SubtitleQualityCheck, so the window
 * does not change if the document is edited while it is open. The window has a summary header,
 * then one row for every defined check with its hit count. The filter button sets the shared view
 * model to show only cues with issues, then closes the dialog.
 */
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using System.Windows;
using System.Windows.Media;

namespace Galvilia.App.Views;

/// <summary>
/// 质量检查单 —— 固定规则拉出来的问题清单，每个检查项一行，附这次命中的条数。
/// 点"筛选"会把字幕列表切到只显示有问题的行。
/// </summary>
public partial class QualityCheckWindow : Window
{
    readonly SubtitleViewModel vm;

    public QualityCheckWindow(SubtitleViewModel vm, Window owner)
    {
        InitializeComponent();
        this.vm = vm;

        var issues = vm.Document.Issues;
        var counts = SubtitleQualityCheck.Counts(issues);
        int total = vm.Document.Cues.Count;

        // The summary treats issues.Count as the number of problem cues out of all cues, for
        // example 3 of 120.
        bool clean = issues.Count == 0;
        SummaryIcon.Text = clean ? "\uE73E" : "\uE7BA";
        SummaryIcon.Foreground = (Brush)FindResource(clean ? "Success" : "Warning");
        SummaryText.Text = clean
            ? Loc.Lf("{0} 条字幕全部通过", total)
            : Loc.Lf("{0} 条有问题，共 {1} 条", issues.Count, total);

        // Every check gets a row, even one with no hits. GetValueOrDefault turns a missing count
        // into 0, and such a row is shown greyed with a "none" label.
        IssueList.ItemsSource = SubtitleQualityCheck.All.Select(issue =>
        {
            int n = counts.GetValueOrDefault(issue);
            return new IssueRow(
                SubtitleQualityCheck.DisplayName(issue),
                SubtitleQualityCheck.ThresholdNote(issue),
                n > 0 ? Loc.Lf("{0} 条", n) : Loc.L("无"),
                (Brush)FindResource(n > 0 ? "TextPrimary" : "TextQuaternary"),
                (Brush)FindResource(n > 0 ? "Warning" : "TextQuaternary"))
            ;
        })
        .ToList();

        FilterButton.IsEnabled = !clean;
        FilterButton.ToolTip = clean ? Loc.L("没有需要看的行") : null;

        // The window is only owned by a window that has already loaded. Otherwise it is centred on
        // the screen.
        if (owner is { IsLoaded: true }) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        ThemeService.Attach(this);
        AppLog.Write("subtitles", $"quality check: {issues.Count}/{total} cues with issues; " +
            string.Join(", ", counts.Select(kv => $"{kv.Key}={kv.Value}")));
    }

    void OnFilter(object sender, RoutedEventArgs e)
    {
        // The filter is set on the view model before the dialog closes, so it is already in effect
        // when ShowDialog returns true.
        vm.Filter = CueFilter.WithIssues;
        DialogResult = true;
    }

    /// <summary>一行：检查项 | 这条检查怎么判定 | 这次命中几条 | 颜色</summary>
    sealed record IssueRow(string Name, string Note, string CountText, Brush NameBrush, Brush CountBrush)
    {
        /// <summary>
        /// Joins the three text columns into one string, for example "name | rule | 2 条".
        /// </summary>
        public string AutomationName => $"{Name} | {Note} | {CountText}";
    }
}
