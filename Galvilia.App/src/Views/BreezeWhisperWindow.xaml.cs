/*
 * Drives one subtitle-generation session for a single video through a fixed sequence of panels. It
 * checks for BreezeWhisper first, then shows guidance, model and language options, or a direct
 * run. It then runs a transcription and reports the result. CheckAsync decides between
 * GuidancePanel, OptionsPanel or an immediate RunAsync. OnStart feeds the user's choice into
 * RunAsync, and ShowOutcome turns the returned outcome into the Generated event plus a result
 * panel. The window keeps only a few pieces of state across these steps: the parsed options, the
 * current CancellationTokenSource and the running flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Galvilia.App.Services;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using static Galvilia.Core.BreezeWhisper.BreezeWhisperContract;

namespace Galvilia.App.Views;

/// <summary>
/// 「自动识别生成字幕」的窗口：前台、模态、可取消。
///
/// * 检查阶段：找 BreezeWhisper、做能力握手、问可用模型。失败就不往下走 —— 引导
///   用户去安装或升级，Galvilia 自己不装、不拉 python、不拉模型。
/// * 已就绪：选模型（未下载的会标出来，不能开始）、选语言（只列该模型真有的）、开始。
/// * 长任务（抽音频 + 识别）：进度由回调更新，能取消。
/// * 完成：把结果交给调用方，显示摘要。
/// </summary>
public partial class BreezeWhisperWindow : Window
{
    private readonly string videoPath;
    private readonly FfmpegPaths paths;
    private readonly bool replacesExisting;
    /// <summary>
    /// Null until a capability check succeeds with a models list, and stays null when the service
    /// reports none; the option handlers and RefreshStart then treat every model as not ready.
    /// </summary>
    private TranscribeOptions? options;
    /// <summary>
    /// Replaced at the start of every check and every run, so Cancel and Closing always target the
    /// latest operation.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// True only between the start and end of RunAsync; it gates ShowProgress, the Closing handler
    /// and how OnCancel behaves.
    /// </summary>
    private bool running;

    /// <summary>Caller applies the result as recognized, visible subtitles.</summary>
    public event Action<IReadOnlyList<SrtCue>, LocText>? Generated;

    public BreezeWhisperWindow(string videoPath, FfmpegPaths paths, bool replacesExisting, Window? owner)
    {
        InitializeComponent();
        this.videoPath = videoPath;
        this.paths = paths;
        this.replacesExisting = replacesExisting;
        // The parent window may not have been shown yet, and WindowStartupLocation=
        // CenterOwner of an unshown owner is an InvalidOperationException. The
        // CenterScreen fallback applies only when there is no loaded owner.
        if (owner is not null && owner.IsLoaded) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ThemeService.Attach(this);

        // Detection starts only once the window is loaded, so all the named panels and text blocks
        // exist when CheckAsync first calls Show.
        Loaded += async (_, _) => await CheckAsync();
        // Closing mid-run cancels the running job.
        Closing += (_, _) => { if (running) cts?.Cancel(); };
    }

    // ---------------- panels ----------------

    private void Show(System.Windows.Controls.Panel panel)
    {
        // Exactly one of the five panels is visible at a time; the buttons follow from it. For
        // GuidancePanel, Retry and Done are visible while Start and Cancel are hidden; for
        // ProgressPanel, only Cancel is visible.
        foreach (var p in new System.Windows.Controls.Panel[] { CheckingPanel, GuidancePanel, OptionsPanel, ProgressPanel, ResultPanel })
            p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = panel == GuidancePanel ? Visibility.Visible : Visibility.Collapsed;
        StartButton.Visibility = panel == OptionsPanel ? Visibility.Visible : Visibility.Collapsed;
        DoneButton.Visibility = panel == GuidancePanel || panel == ResultPanel
            ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = panel == GuidancePanel || panel == ResultPanel
            ? Visibility.Collapsed : Visibility.Visible;
        // OnCancel disables this button during a run, so every panel switch turns it back on.
        CancelButton.IsEnabled = true;
    }

    // ---------------- 检查 ----------------

    private async Task CheckAsync()
    {
        Show(CheckingPanel);
        CheckingText.Text = Loc.L("正在检测 BreezeWhisper…");
        using var client = BreezeWhisperService.CreateClient();
        // Closing does not cancel this token because running is false here; only OnCancel cancels
        // a pending check.
        cts = new CancellationTokenSource();
        CapabilityResult result;
        try
        {
            // The status callback may come from another thread, so each text update is posted to
            // the UI dispatcher.
            result = await client.CheckCapabilityAsync(s =>
                Dispatcher.BeginInvoke(() => CheckingText.Text = s), cts.Token);
        }
        catch (OperationCanceledException) { return; }
        AppLog.Write("breezewhisper", $"capability: {result.Outcome} install={result.Install?.ExePath} v={result.Install?.Version} {result.Detail}");

        // The window may have closed during the await; after that, nothing should touch its
        // controls.
        if (!IsLoaded) return;

        if (result.Outcome != CapabilityOutcome.Ok)
        {
            ShowGuidance(result);
            return;
        }

        options = TranscribeOptions.From(result.Capability);
        if (options is null)
        {
            // Ok 但没有 models 字段 —— 直接按默认设置生成，只是不能让用户选模型。
            // 不算故障。
            await RunAsync(null);
            return;
        }
        ModelBox.Items.Clear();
        foreach (var m in options.Models)
        {
            ModelBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = m.Ready ? TranscribeOptions.DisplayName(m.Model)
                                  : Loc.Lf("{0}（未下载）", TranscribeOptions.DisplayName(m.Model)),
                Tag = m.Model,
            });
        }
        // The remembered choice is handed to options to pick a starting model. If that model has
        // no matching item, the first item is selected.
        var choice = options.InitialChoice(BreezeWhisperService.RememberedChoice());
        ModelBox.SelectedItem = ModelBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                                    .FirstOrDefault(i => (string?)i.Tag == choice.Model)
                                ?? ModelBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault();
        // The warning appears only when the caller says existing subtitles will be replaced.
        ReplaceWarning.Visibility = replacesExisting ? Visibility.Visible : Visibility.Collapsed;
        Show(OptionsPanel);
        RefreshStart();
    }

    /// <summary>
    /// Any outcome other than NotInstalled or Outdated falls into the last arm. That arm prefers
    /// the service's own Detail text over the generic "no response" message.
    /// </summary>
    private void ShowGuidance(CapabilityResult result)
    {
        (string title, string message) = result.Outcome switch
        {
            CapabilityOutcome.NotInstalled => (
                Loc.L("未检测到 BreezeWhisper"),
                Loc.L("生成字幕需要同系列 App「BreezeWhisper」。安装后点「重新检测」。")),
            CapabilityOutcome.Outdated => (
                Loc.L("BreezeWhisper 版本太旧"),
                Loc.L("当前版本的 BreezeWhisper 不支持生成字幕，请升级到最新版后重试。")),
            // Installed, but nothing answered: ask the user to open it by hand.
            _ => (
                Loc.L("无法连接 BreezeWhisper"),
                result.Detail ?? Loc.L("检测到 BreezeWhisper 已安装，但没有响应。请手动打开 BreezeWhisper，等它的主界面出来后重试。")),
        };
        GuidanceTitle.Text = title;
        GuidanceMessage.Text = message;
        Show(GuidancePanel);
    }

    // ---------------- 选项 ----------------

    /// <summary>
    /// 语言只能是该模型真有的；换模型就把语言列表重建，保住用户原来的选择（有的话）。
    /// </summary>
    private void OnModelChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (options is null || SelectedModel is not { } model) return;
        // The old language tag is carried over, defaulting to "auto". For example, if "ja" was
        // selected and the new model lists no "ja", the first listed language is picked instead.
        string? previous = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "auto";
        LanguageBox.Items.Clear();
        foreach (var lg in options.LanguagesFor(model))
        {
            LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = TranscribeOptions.LanguageName(lg),
                Tag = lg,
            });
        }
        LanguageBox.SelectedItem = LanguageBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                                       .FirstOrDefault(i => (string?)i.Tag == previous)
                                   ?? LanguageBox.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault();
        RefreshStart();
    }

    private string? SelectedModel =>
        (ModelBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;

    private void RefreshStart()
    {
        // Ready only when options knows the model and marks it Ready; with options null, this is
        // always false.
        bool ready = SelectedModel is { } m && options?.Model(m)?.Ready == true;
        StartButton.IsEnabled = ready;
        // The "not downloaded" hint shows only when a model is selected but not ready, not when
        // nothing is selected.
        NotDownloadedText.Visibility = ready || SelectedModel is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------------- 开始 ----------------

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (SelectedModel is not { } model) return;
        string lang = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "auto";
        var choice = new TranscribeChoice(model, lang);
        // The choice is stored before running, so it is remembered even if the run later fails or
        // is cancelled.
        BreezeWhisperService.Remember(choice);
        await RunAsync(choice);
    }

    private async Task RunAsync(TranscribeChoice? choice)
    {
        Show(ProgressPanel);
        ProgressTitle.Text = Loc.L("正在抽取音频…");
        ProgressBar.IsIndeterminate = true;
        ProgressDetail.Text = choice is null ? "" : $"{TranscribeOptions.DisplayName(choice.Model)} · {TranscribeOptions.LanguageName(choice.Language)}";

        cts = new CancellationTokenSource();
        // From here on, Closing and OnCancel cancel the job instead of just closing the window.
        running = true;
        TranscribeOutcome outcome;
        using (var client = BreezeWhisperService.CreateClient())
        {
            try
            {
                // Progress reports are posted to the dispatcher; ShowProgress then ignores any
                // that arrive after running is cleared.
                outcome = await LiveTranscript.RunAsync(
                    videoPath,
                    () => client.TranscribeVideoAsync(
                        paths,
                        videoPath,
                        choice,
                        BreezeWhisperService.ZhVariant(),
                        BreezeWhisperService.ClientVersion,
                        p => Dispatcher.BeginInvoke(() => ShowProgress(p)),
                        cts.Token));
            }
            catch (Exception ex)
            {
                AppLog.Write("breezewhisper", "transcribe crashed: " + ex);
                outcome = new TranscribeOutcome.Failed(Loc.L("生成失败"), null, ex.Message);
            }
        }
        // Cleared before the outcome is shown, so a late progress post cannot overwrite the result
        // panel's text.
        running = false;

        AppLog.Write("breezewhisper", $"transcribe {videoPath}: " +
            $"{outcome switch { TranscribeOutcome.Succeeded s => $"succeeded {s.Segments.Count} segments, model={s.Model}, lang={s.Language}", TranscribeOutcome.Failed f => $"failed {f.ErrorCode} {f.Message} :: {f.Detail}", _ => "cancelled" }}");

        if (!IsLoaded) return;
        ShowOutcome(outcome, choice);
    }

    private void ShowProgress(TranscribeProgress p)
    {
        // Drops progress that was posted before the run ended but handled after it.
        if (!running) return;
        ProgressTitle.Text = BreezeWhisperClient.PhaseText(p.Phase);
        // A missing fraction switches the bar to indeterminate and keeps its last Value; a present
        // one sets Value directly.
        ProgressBar.IsIndeterminate = p.Fraction is null;
        if (p.Fraction is { } f) ProgressBar.Value = f;
    }

    private void ShowOutcome(TranscribeOutcome outcome, TranscribeChoice? choice)
    {
        // Fail may have left the detail shown and the message red from an earlier result, so both
        // are reset first.
        ResultDetail.Visibility = Visibility.Collapsed;
        ResultMessage.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary");

        switch (outcome)
        {
            case TranscribeOutcome.Succeeded ok:
                // A language/engine mismatch yields text nobody can read — refuse it
                // rather than calling a mess success.
                if (RecognitionSanityCheck.Problem(BreezeWhisperClient.ForSanityCheck(ok.Segments)) is { } msg)
                {
                    Fail(Loc.L("识别结果异常"), msg);
                    return;
                }
                // Segments that pass the sanity check can still yield zero cues, which is reported
                // as a failure rather than as an empty success.
                var cues = BreezeWhisperClient.ToCues(ok.Segments, RecognitionSegmentations.Current);
                if (cues.Count == 0)
                {
                    Fail(Loc.L("生成失败"),
                        Loc.L("BreezeWhisper 没有识别出任何语音（视频里可能没有人声），没有生成字幕。"));
                    return;
                }
                // The summary is built from a function, and the string cast below produces its
                // text. For example, 42 cues with model and language set read "42 条 · model ·
                // 语言：language"; an empty model or language is left out.
                LocText summary = LocText.Of(() =>
                {
                    var parts = new List<string> { Loc.Lf("{0} 条", cues.Count) };
                    if (ok.Model is { Length: > 0 } model)
                        parts.Add(TranscribeOptions.DisplayName(model));
                    if (ok.Language is { Length: > 0 } language)
                        parts.Add(Loc.Lf("语言：{0}", TranscribeOptions.LanguageName(language)));
                    return string.Join(" · ", parts);
                });
                // The caller (track manager) applies it; we do not touch subtitle state.
                Generated?.Invoke(cues, summary);
                ResultTitle.Text = Loc.L("字幕已生成");
                ResultMessage.Text = (string)summary;
                break;

            case TranscribeOutcome.Cancelled:
                ResultTitle.Text = Loc.L("已取消");
                ResultMessage.Text = Loc.L("识别已停止，当前字幕没有改动。");
                break;

            case TranscribeOutcome.Failed f:
                // Fail shows the result panel itself, so this returns instead of falling through
                // to Show.
                Fail(Loc.L("生成失败"), f.Message, f.Detail);
                return;
        }
        Show(ResultPanel);
    }

    private void Fail(string title, string message, string? detail = null)
    {
        ResultTitle.Text = title;
        ResultMessage.Text = message;
        ResultMessage.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        ResultDetail.Text = detail ?? "";
        // The detail line is hidden when it is blank or just repeats the message.
        ResultDetail.Visibility = string.IsNullOrWhiteSpace(detail) || detail == message
            ? Visibility.Collapsed : Visibility.Visible;
        Show(ResultPanel);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // During a run, the first click only requests cancellation and disables itself; the window
        // stays open until RunAsync returns and shows the outcome.
        if (running)
        {
            cts?.Cancel();
            CancelButton.IsEnabled = false;
            ProgressTitle.Text = Loc.L("正在取消…");
            return;
        }
        // Outside a run, this also cancels a pending capability check before closing.
        cts?.Cancel();
        Close();
    }

    /// <summary>
    /// A retry repeats the whole check with a fresh client and token, starting again from the
    /// checking panel.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await CheckAsync();
    private void OnDone(object sender, RoutedEventArgs e) => Close();
}
