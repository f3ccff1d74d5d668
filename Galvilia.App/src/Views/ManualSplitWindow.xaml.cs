/*
 * Lets the user split one subtitle cue into several by adding line breaks to its original text
 * and, when the cue has one, its translation. OnTextChanged re-runs Refresh, which splits the
 * boxes into lines through ManualSplit, computes per-piece durations, fills the preview and block
 * message, and enables the split button only when ManualSplit.CanSplit accepts. Refresh also
 * stores the current lines in Lines and TranslatedLines, which a caller reads once the dialog
 * closes with a true result.
 */
using Galvilia.App.Services;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galvilia.App.Views;

public partial class ManualSplitWindow : Window
{
    private readonly SubtitleCue cue;
    /// <summary>
    /// Read once from the cue; when false, the translation box stays hidden and Refresh passes null
    /// translated lines.
    /// </summary>
    private readonly bool hasTranslation;

    public ManualSplitWindow(SubtitleCue cue, Window owner)
    {
        InitializeComponent();
        this.cue = cue;
        hasTranslation = cue.HasTranslation;

        OriginalBox.Text = cue.Text;
        TranslatedBox.Text = cue.TranslatedText ?? "";
        TranslatedLabel.Visibility = TranslatedBox.Visibility =
            hasTranslation ? Visibility.Visible : Visibility.Collapsed;
        DurationText.Text = Loc.Lf("原时长 {0:0.00} 秒", cue.Duration);
        // An owner that is not loaded yet is not used; the dialog centers on screen instead.
        if (owner is { IsLoaded: true }) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ThemeService.Attach(this);
        // Runs once up front so the preview, button state and Lines already match the unedited
        // text.
        Refresh();
        Loaded += (_, _) =>
        {
            OriginalBox.Focus();
            OriginalBox.CaretIndex = OriginalBox.Text.Length;
        };
    }

    public IReadOnlyList<string> Lines { get; private set; } = [];
    /// <summary>
    /// Null whenever the cue has no translation.
    /// </summary>
    public IReadOnlyList<string>? TranslatedLines { get; private set; }

    private void OnTextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var lines = ManualSplit.Lines(OriginalBox.Text);
        IReadOnlyList<string>? translated = hasTranslation ? ManualSplit.Lines(TranslatedBox.Text) : null;
        var durations = ManualSplit.Durations(cue.Duration, lines);
        CountText.Text = lines.Count >= 2
            ? Loc.Lf("将拆成 {0} 条字幕", lines.Count)
            : Loc.L("请添加换行来设置拆分点");
        CountText.Foreground = (Brush)FindResource(lines.Count >= 2 ? "AccentText" : "TextTertiary");
        PreviewBox.Visibility = lines.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        PreviewList.ItemsSource = lines.Select((line, i) =>
        {
            // A line without a matching duration shows as 0.00s instead of indexing past the list.
            var d = i < durations.Count ? durations[i] : 0;
            // Lines longer than 50 elements by CueText.Count are cut to their first 50 plus an
            // ellipsis.
            return new PreviewRow(i + 1, $"{d:0.00}s",
                (Brush)FindResource(d < ManualSplit.MinimumPieceDuration ? "Danger" : "TextSecondary"),
                CueText.Count(line) > 50 ? string.Concat(CueText.Elements(line).Take(50)) + "…" : line);
        }).ToList();

        // Why the button is off: too-short cue / too many parts for the
        // time window / structural pairing. The gate is the explicit rule,
        // so the reason and the enable state agree.
        string? reason = null;
        // These limits are only for the message. Whether the button is enabled comes from
        // CanSplit, which checks the same ones.
        if (cue.Duration < ManualSplit.MinimumTotalDuration)
            reason = Loc.Lf("字幕时长不足 {0:0.0} 秒，无法拆分", ManualSplit.MinimumTotalDuration);
        else if (lines.Count >= 2)
        {
            // The line-count mismatch is tested first, so it is the message shown when both
            // problems exist.
            if (translated != null && translated.Count != lines.Count)
                reason = Loc.Lf("原文拆成了 {0} 行，译文拆成了 {1} 行，两边行数必须一致",
                    lines.Count, translated.Count);
            else if (durations.Count > 0 && durations.Min() < ManualSplit.MinimumPieceDuration)
                reason = Loc.Lf("拆分数量过多，当前时长不足（每段至少 {0:0.0} 秒）",
                    ManualSplit.MinimumPieceDuration);
        }
        BlockReason.Text = reason ?? "";
        BlockReason.Visibility = reason == null ? Visibility.Collapsed : Visibility.Visible;

        // Enable exactly when the pure gate accepts this cue/lines/translated
        // triple.
        SplitButton.IsEnabled = ManualSplit.CanSplit(cue.Duration, lines, translated);
        // Updated on every refresh, even while splitting is blocked.
        Lines = lines;
        TranslatedLines = translated;
    }

    private void OnSplit(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private sealed record PreviewRow(int Number, string Duration, Brush DurationBrush, string Line);
}
