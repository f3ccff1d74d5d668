/*
 * LoadAsync runs once the window loads. It awaits the estimate first and fills the estimate list,
 * then awaits the samples and fills the sample list. Start is enabled only when both the
 * samplesReady and estimateOk flags are true. A failure in either step is logged and still
 * unblocks sampling, so the user can go on. Both delegates receive one shared cancellation token,
 * which closing the window cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Batch;
using Galvilia.Core.Localization;

namespace Galvilia.App.Views;

/// <summary>
/// Shown once before a batch: a sampled preview AND the time/disk estimate.
/// OK only after the samples have loaded. Closing the window cancels the sampling.
/// </summary>
public partial class StyleCheckWindow : Window
{
    /// <summary>
    /// Supplied by the caller and invoked once in LoadAsync with the window's token.
    /// </summary>
    private readonly Func<CancellationToken, Task<BatchRunEstimate>> estimate;
    private readonly Func<CancellationToken, Task<IReadOnlyList<StylePreviewSample>>> samples;
    private readonly bool translates;
    /// <summary>
    /// Cancelled on Closed so that any pending estimate or sampling call sees the window is gone.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Gate for Start, set once sampling has finished or failed.
    /// </summary>
    private bool samplesReady;
    /// <summary>
    /// Gate for Start, taken from the estimate's CanStart, or forced true when the estimate fails.
    /// </summary>
    private bool estimateOk;

    /// <summary>
    /// Whether the user asked to skip this check for the rest of the session.
    /// </summary>
    public bool SkipRestOfSession => SkipCheck.IsChecked == true;

    public StyleCheckWindow(
        Window owner,
        string headline,
        IReadOnlyList<SettingRow> settings,
        bool translates,
        Func<CancellationToken, Task<BatchRunEstimate>> estimate,
        Func<CancellationToken, Task<IReadOnlyList<StylePreviewSample>>> samples)
    {
        InitializeComponent();
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        Headline.Text = headline;
        SettingsList.ItemsSource = settings;
        this.translates = translates;
        this.estimate = estimate;
        this.samples = samples;
        ThemeService.Attach(this);
        // Every exception is handled inside LoadAsync, so this async handler does not throw into
        // the dispatcher.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => cts.Cancel();
    }

    private async Task LoadAsync()
    {
        try
        {
            var run = await estimate(cts.Token);
            EstimatePending.Visibility = Visibility.Collapsed;
            EstimateList.ItemsSource = BatchSubtitleViewModel.EstimateLines(
                run, translates, includeBurn: true);
            // A run that cannot start keeps Start disabled, and its block reason appears as the
            // button's tooltip.
            estimateOk = run.CanStart;
            StartButton.ToolTip = run.BlockReason;
            UpdateStart();

            // Samples are requested only after the estimate succeeds, so a failed estimate means
            // no samples are attempted.
            var loaded = await samples(cts.Token);
            RenderingPanel.Visibility = Visibility.Collapsed;
            SampleList.ItemsSource = loaded.Select(StyleSampleView.From).ToList();
            NoSamples.Visibility = loaded.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The footnote appears when at least one sample shows sample text instead of real
            // text.
            SampleFootnote.Visibility = loaded.Any(s => s.TextIsSample) ? Visibility.Visible : Visibility.Collapsed;
            samplesReady = true;
            UpdateStart();
        }
        catch (OperationCanceledException)
        {
            // Window closed.
        }
        catch (Exception ex)
        {
            AppLog.Write("batch", "style check failed: " + ex.Message);
            RenderingPanel.Visibility = Visibility.Collapsed;
            NoSamples.Text = Loc.Lf("无法生成样张：{0}。仍可以开始处理。", ex.Message);
            NoSamples.Visibility = Visibility.Visible;
            // A still-visible pending text means the failure came from the estimate step. A
            // sampling failure leaves estimateOk at run.CanStart.
            if (EstimatePending.Visibility == Visibility.Visible)
            {
                EstimatePending.Text = Loc.L("无法估算：") + ex.Message;
                estimateOk = true; // Estimate unavailable is not a reason to refuse the work.
            }
            // Failed sampling still counts as ready, so only a blocked estimate can keep Start
            // disabled.
            samplesReady = true;
            UpdateStart();
        }
    }

    private void UpdateStart() => StartButton.IsEnabled = samplesReady && estimateOk;

    /// <summary>
    /// Closing through DialogResult also raises Closed, which cancels the token after the work has
    /// finished.
    /// </summary>
    private void OnStart(object sender, RoutedEventArgs e) => DialogResult = true;
}
