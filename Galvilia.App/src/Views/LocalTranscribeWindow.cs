using System.Windows;
using Galvilia.App.Services;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.CloudTranscription;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

/// <summary>
/// Creates a new subtitle track from the current video, either with an on-device transcription model or with the
/// ElevenLabs cloud service. The resulting cues are handed to the host through <see cref="Generated"/>.
/// </summary>
public partial class LocalTranscribeWindow : Window
{
    private readonly string videoPath;
    private readonly FfmpegPaths paths;
    private readonly bool replacesExisting;

    private CancellationTokenSource? cts;
    private bool running;
    private bool startOnCloud;
    private bool cloudRun;

    /// <summary>Whether the engine combo's selected entry is the cloud option.</summary>
    private bool IsCloud => ModelBox.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string };

    /// <summary>The selected on-device model; null when the cloud option is selected instead.</summary>
    private LocalModelId? SelectedModel => (ModelBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as LocalModelId?;

    /// <summary>Raised on success with the cues and a user-facing summary. The host applies the track through the
    /// same shared path the other subtitle features use.</summary>
    public event Action<IReadOnlyList<SrtCue>, LocText>? Generated;

    public LocalTranscribeWindow(string videoPath, FfmpegPaths paths, bool replacesExisting, Window? owner)
    {
        this.videoPath = videoPath;
        this.paths = paths;
        this.replacesExisting = replacesExisting;

        InitializeComponent();
        if (owner is not null && owner.IsLoaded)
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        ThemeService.Attach(this);

        Closing += (_, _) =>
        {
            // A generation that is still running is cancelled together with the window.
            if (running)
            {
                cts?.Cancel();
            }
        };

        // The Key is entered here (same encrypted store the settings page writes), so saving it must refresh this
        // window in place: the key panel collapses, the model note drops the "missing account" line and Start frees.
        ElevenLabsService.KeyChanged += OnCloudKeyChanged;
        Closed += (_, _) => ElevenLabsService.KeyChanged -= OnCloudKeyChanged;

        startOnCloud = BreezeWhisperService.RememberedChoice()?.Model == "elevenlabs-scribe_v2";
        ShowOptions();
    }

    /// <summary>
    /// The on-device model the picker starts on, derived from the remembered choice.
    /// </summary>
    public static LocalModelId InitialModel() => LocalModels.InitialTranscriptionModel(BreezeWhisperService.RememberedChoice()?.Model);

    private void Show(System.Windows.Controls.Panel panel)
    {
        foreach (var c in new System.Windows.Controls.Panel[] { OptionsPanel, ProgressPanel, ResultPanel })
        {
            c.Visibility = ReferenceEquals(c, panel) ? Visibility.Visible : Visibility.Collapsed;
        }
        StartButton.Visibility = ReferenceEquals(panel, OptionsPanel) ? Visibility.Visible : Visibility.Collapsed;
        DoneButton.Visibility = ReferenceEquals(panel, ResultPanel) ? Visibility.Visible : Visibility.Collapsed;
        LiveTextButton.Visibility = ReferenceEquals(panel, OptionsPanel) ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = ReferenceEquals(panel, ResultPanel) ? Visibility.Collapsed : Visibility.Visible;
        // Re-enabled on every panel switch because a cancel request disables it; a later run would
        // otherwise start with Cancel greyed out.
        CancelButton.IsEnabled = true;
    }

    private void ShowOptions()
    {
        // Read before the items are cleared, since clearing drops the selection and IsCloud would
        // then be false. startOnCloud only counts once, so later returns to the picker follow the
        // current selection.
        var preferCloud = IsCloud || startOnCloud;
        startOnCloud = false;

        // Taken before Clear for the same reason; on the first call nothing is selected yet, so
        // the remembered model is used.
        var keep = SelectedModel ?? InitialModel();
        ModelBox.Items.Clear();
        // Models with an unavailable reason are left out entirely, so the remembered model may be
        // missing; the selection below then falls back to the first entry.
        foreach (var model in LocalModels.TranscriptionModels.Where(m => LocalModels.UnavailableReason(m) is null))
        {
            ModelBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = LocalModels.IsDownloaded(model)
                    ? LocalModels.DisplayName(model)
                    : Loc.Lf("{0}（未下载）", LocalModels.DisplayName(model)),
                Tag = model
            });
        }
        // The string tag is what IsCloud tests for and matches the value stored by Remember, so
        // the cloud entry is recognised on the next opening of the window.
        var cloudItem = new System.Windows.Controls.ComboBoxItem
        {
            Content = Loc.L("ElevenLabs · Scribe v2（云端）"),
            Tag = "elevenlabs-scribe_v2",
        };
        ModelBox.Items.Add(cloudItem);
        // The cloud entry stays selected when it was already chosen or is the remembered choice; otherwise the
        // previous local model, or else the first entry.
        ModelBox.SelectedItem = preferCloud
            ? cloudItem
            : (System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBoxItem>(ModelBox.Items)
                   .FirstOrDefault(i => i.Tag is LocalModelId id && id == keep)
                ?? System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBoxItem>(ModelBox.Items).FirstOrDefault());

        ReplaceWarning.Visibility = replacesExisting ? Visibility.Visible : Visibility.Collapsed;

        // Hidden here because only Fail shows it, and Show never touches it.
        ChangeModelButton.Visibility = Visibility.Collapsed;
        Show(OptionsPanel);
        RefreshStart();
    }

    private void OnModelChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing ModelBox raises this with no selection; the language list is left as it is
        // until a real entry is chosen.
        if (SelectedModel is null && !IsCloud)
        {
            return;
        }

        // The old language is kept across model switches when the new list has it; otherwise the
        // first language is taken.
        var current = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "auto";
        LanguageBox.Items.Clear();
        // The cloud option offers the full Whisper language list; a local model offers its own.
        IReadOnlyList<string> languages = IsCloud
            ? LocalTranscriber.WhisperLanguages
            : LocalTranscriber.LanguagesFor(SelectedModel!.Value);
        foreach (var language in languages)
        {
            LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = TranscribeOptions.LanguageName(language),
                Tag = language
            });
        }
        LanguageBox.SelectedItem = System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBoxItem>(LanguageBox.Items)
                                       .FirstOrDefault(i => (string)i.Tag! == current)
                                   ?? System.Linq.Enumerable.OfType<System.Windows.Controls.ComboBoxItem>(LanguageBox.Items).FirstOrDefault();
        RefreshStart();
    }

    private void RefreshStart()
    {
        PrivacyNote.Text = IsCloud
            ? Loc.L("会把视频的音轨（压缩成 Opus 音频）上传到 ElevenLabs 识别，按音频时长计费，价格以 ElevenLabs 官网为准。API Key 加密保存在这台电脑上。")
            : Loc.L("全程在本机离线完成，音频不会上传。");

        if (IsCloud)
        {
            var hasKey = ElevenLabsService.HasKey;
            CloudKeyPanel.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
            StartButton.IsEnabled = hasKey;
            StartButton.Content = Loc.L("开始生成");
            ModelNote.Text = hasKey
                ? Loc.L("ElevenLabs 云端识别，支持 90 多种语言，需要联网。")
                : Loc.L("还没填写 ElevenLabs API Key：填在上面并保存（也可以在 设置 ▸ 生成字幕 里管理）。");
            // The cloud path returns early, so the local checks below never touch the Start button
            // while the cloud option is chosen.
            return;
        }

        CloudKeyPanel.Visibility = Visibility.Collapsed;
        if (SelectedModel is not LocalModelId model)
        {
            StartButton.IsEnabled = false;
            return;
        }

        // A model that is not downloaded still enables Start; the click then downloads it first.
        StartButton.IsEnabled = true;
        var ready = LocalModels.IsDownloaded(model);
        StartButton.Content = ready ? Loc.L("开始生成") : Loc.L("下载并开始");
        ModelNote.Text = ready
            ? LocalModels.Summary(model)
            : Loc.Lf("这个模型还没下载（{0}）。点「下载并开始」，下载完会自动开始生成字幕。",
                LocalModels.FormatBytes(LocalModels.RemainingBytes(model)));
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Read before any dialog runs, since ShowOptions in the failure branch rebuilds the
        // language list.
        var language = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "auto";

        if (IsCloud)
        {
            // Start is disabled without a key; should it be reached anyway, the refresh brings the key panel back.
            if (!ElevenLabsService.HasKey)
            {
                RefreshStart();
                return;
            }
            // The language is remembered as "auto" whichever language runs, so a reopened window
            // starts on the engine, not on the language.
            BreezeWhisperService.Remember(new TranscribeChoice("elevenlabs-scribe_v2", "auto"));
            await RunAsync(model: null, language);
            return;
        }

        if (SelectedModel is not LocalModelId model)
        {
            return;
        }
        // Blocks while the download runs; false means the model is still not on disk, for example
        // after the download was cancelled.
        if (!LocalModelDownloadWindow.EnsureReady(this, [model],
                () => Loc.L("生成字幕需要先下载识别模型。下载完会自动开始生成。"), readyTitle: null))
        {
            // The model is not ready yet, so the picker stays on screen.
            RefreshStart();
            // Rebuilds the list so entries lose their "not downloaded" suffix when part of the
            // download finished.
            ShowOptions();
            return;
        }
        BreezeWhisperService.Remember(new TranscribeChoice(LocalModels.TranscribeModel(model), "auto"));
        await RunAsync(model, language);
    }

    // Runs the on-device model, or the cloud service when no model is given, and shows the outcome.
    private async Task RunAsync(LocalModelId? model, string language)
    {
        // Stored in a field because progress callbacks arrive later and must pick the phase texts
        // of the engine that is actually running.
        cloudRun = model is null;
        // For the cloud run this default is never used; it only gives the local name delegate a
        // non-null value to capture.
        var local = model ?? default;
        // A delegate instead of a string so the name is built in the current UI language when the
        // summary is shown, which may be after a language switch.
        Func<string> modelName = model is null
            ? () => Loc.L("ElevenLabs · Scribe v2（云端）")
            : () => LocalModels.DisplayName(local);
        Show(ProgressPanel);
        ProgressTitle.Text = LocalTranscriber.PhaseText("extractingAudio");
        ProgressBar.IsIndeterminate = true;
        ProgressDetail.Text = modelName() + " · " + TranscribeOptions.LanguageName(language);

        cts = new CancellationTokenSource();
        running = true;

        TranscribeOutcome outcome;
        try
        {
            // Progress may be reported from worker threads, so each update is posted to the UI
            // thread.
            Action<TranscribeProgress> progress = p => Dispatcher.BeginInvoke(() => ShowProgress(p));
            if (model is { } m)
            {
                var transcriber = new LocalTranscriber(paths)
                {
                    Log = line => AppLog.Write("localai", line),
                    // Chinese output follows the script variant chosen in the settings.
                    ZhVariant = BreezeWhisperService.ZhVariant()
                };
                outcome = await LiveTranscript.RunAsync(videoPath, () => transcriber.TranscribeVideoAsync(
                    videoPath, m, language, progress, cts.Token));
            }
            else
            {
                outcome = await LiveTranscript.RunAsync(videoPath, () =>
                    ElevenLabsService.Create(paths).TranscribeVideoAsync(videoPath, language, progress, cts.Token));
            }
        }
        catch (Exception ex)
        {
            // Everything expected already comes back as a typed outcome; this is the last line of defence so a
            // bug can never strand the window on its own progress screen.
            AppLog.Write("localai", "transcribe crashed: " + ex);
            outcome = new TranscribeOutcome.Failed(Loc.L("生成失败"), null, ex.Message);
        }

        // Cleared before the outcome is shown, so progress updates still queued on the dispatcher
        // are dropped by ShowProgress and cannot overwrite the result.
        running = false;
        AppLog.Write("localai", "transcribe " + videoPath + ": " + outcome switch
        {
            TranscribeOutcome.Succeeded s => $"succeeded {s.Segments.Count} segments, model={s.Model}, lang={s.Language}",
            TranscribeOutcome.Failed f => "failed " + f.Message + " :: " + f.Detail,
            _ => "cancelled"
        });
        // The window may have been closed while the job ran.
        if (!IsLoaded)
        {
            return;
        }

        ShowOutcome(outcome, modelName);
    }

    private void ShowProgress(TranscribeProgress progress)
    {
        // Updates queued before the run ended arrive after running is cleared and are ignored.
        if (!running)
        {
            return;
        }
        ProgressTitle.Text = cloudRun
            ? ElevenLabsTranscriber.PhaseText(progress.Phase)
            : LocalTranscriber.PhaseText(progress.Phase);
        // A missing fraction means the phase has no measurable progress; the bar's range is 0 to
        // 1, so 0.25 fills a quarter.
        ProgressBar.IsIndeterminate = progress.Fraction is null;
        if (progress.Fraction is { } fraction)
        {
            ProgressBar.Value = fraction;
        }
    }

    private void ShowOutcome(TranscribeOutcome outcome, Func<string> modelName)
    {
        ResultDetail.Visibility = Visibility.Collapsed;
        // Reset on every outcome because Fail colours the message as an error and the same text
        // block is reused.
        ResultMessage.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimary");

        switch (outcome)
        {
            case TranscribeOutcome.Succeeded { Segments: var segments, Language: var spoken }:
                // A success can still be rejected here, for example an implausible transcript, and
                // then nothing is handed to the host.
                if (RecognitionSanityCheck.Problem(BreezeWhisperClient.ForSanityCheck(segments)) is { } problem)
                {
                    Fail(Loc.L("识别结果异常"), problem, null);
                    return;
                }
                var cues = BreezeWhisperClient.ToCues(segments, RecognitionSegmentations.Current);
                var summary = LocText.Of(() =>
                {
                    var parts = new List<string> { Loc.Lf("{0} 条", cues.Count), modelName() };
                    if (!string.IsNullOrEmpty(spoken))
                    {
                        parts.Add(Loc.Lf("语言：{0}", TranscribeOptions.LanguageName(spoken!)));
                    }
                    return string.Join(" · ", parts);
                });
                // The host is notified before the result panel shows; on cancel or failure it is
                // never called, so the current track stays unchanged.
                Generated?.Invoke(cues, summary);
                ResultTitle.Text = Loc.L("字幕已生成");
                // The cast yields the summary in the current language; the host keeps the lazy
                // LocText and can render it again later.
                ResultMessage.Text = (string)summary;
                break;

            case TranscribeOutcome.Cancelled:
                ResultTitle.Text = Loc.L("已取消");
                ResultMessage.Text = Loc.L("识别已停止，当前字幕没有改动。");
                break;

            case TranscribeOutcome.Failed failed:
                Fail(Loc.L("生成失败"), failed.Message, failed.Detail);
                return;
        }

        Show(ResultPanel);
    }

    private void Fail(string title, string message, string? detail)
    {
        ResultTitle.Text = title;
        ResultMessage.Text = message;
        ResultMessage.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        ResultDetail.Text = detail ?? "";
        // The detail box stays hidden when it is empty or merely repeats the message.
        ResultDetail.Visibility = string.IsNullOrWhiteSpace(detail) || detail == message ? Visibility.Collapsed : Visibility.Visible;
        Show(ResultPanel);
        // Set after Show so the only way back to the picker appears just on a failure.
        ChangeModelButton.Visibility = Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (running)
        {
            // The window stays open until the job reports its outcome; Cancel is disabled so
            // repeated clicks send nothing more.
            cts?.Cancel();
            CancelButton.IsEnabled = false;
            ProgressTitle.Text = Loc.L("正在取消…");
        }
        else
        {
            Close();
        }
    }

    private void OnChangeModel(object sender, RoutedEventArgs e) => ShowOptions();

    private void OnSaveCloudKey(object sender, RoutedEventArgs e)
    {
        var key = CloudKeyBox.Password.Trim();
        // An empty field is ignored without a message.
        if (key.Length == 0)
        {
            return;
        }
        var failure = ElevenLabsService.SaveKey(key);
        if (failure is not null)
        {
            ModelNote.Text = Loc.Lf("API Key 没能保存：{0}", failure);
            return;
        }
        // The key is cleared from the box only after a successful save; on failure it stays for
        // another try.
        CloudKeyBox.Clear();
        RefreshStart();
    }

    /// <summary>
    /// The event may come from another window or thread, so the refresh is posted to this window's
    /// dispatcher, and it is skipped while a run or result is on screen.
    /// </summary>
    private void OnCloudKeyChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (OptionsPanel.Visibility == Visibility.Visible)
        {
            RefreshStart();
        }
    });

    private void OnLiveText(object sender, RoutedEventArgs e) => LiveTranscriptWindow.ShowOrActivate(this);

    private void OnDone(object sender, RoutedEventArgs e) => Close();
}
