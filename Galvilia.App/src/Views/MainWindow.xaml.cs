/*
 * Hosts the main window: it wires the view model, the view's players and settings controls, and
 * several static services together, then keeps them in step. The constructor hooks view-model
 * delegates and service events. OnLoaded fills the settings, applies the licence gate, starts
 * watching, and begins the convert page's initialisation before it accepts external requests. The
 * settings controls are filled from the stores under the `filling` flag, so their change handlers
 * skip writing back what was just loaded. Handlers for manager and service events are queued
 * through the dispatcher before they touch controls, and the static-service subscriptions are
 * removed when the window closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Appearance;
using Galvilia.Core.Licensing;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Queue;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Galvilia.Core.Watch;

namespace Galvilia.App.Views;

/// <summary>
/// The shell: home, the four tools, the queue panel and the settings overlay (appearance, language,
/// notifications, updates, local AI, generating subtitles, offline models, watch folder, licence, diagnostics). Joins the view model to
/// the process: external requests, the encoder probe, watching, the licence gate and the players.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Created once in the constructor and set as the DataContext, so every binding and handler in
    /// the window reads the same view model.
    /// </summary>
    private readonly MainViewModel vm;
    /// <summary>
    /// A snapshot of HasProAccess, compared in OnLicenseChanged so that access-dependent work runs
    /// only when access actually flips.
    /// </summary>
    private bool lastProAccess;
    // Set while the settings controls are filled from the stores, so their change handlers don't
    // write the same values back.
    private bool filling;

    public MainWindow()
    {
        InitializeComponent();
        ThemeService.Attach(this);
        vm = new MainViewModel();
        DataContext = vm;

        // These delegates let the view model open view-only UI without holding a reference to the
        // window.
        vm.ShowSettings = () => OpenSettings(scrollToLicense: false);
        vm.ShowShortcuts = () => KeyboardShortcutsWindow.ShowOrActivate(this);
        vm.PropertyChanged += OnMainPropertyChanged;

        // The convert page's player feeds the trim "use playhead" buttons.
        vm.Convert.PlayheadTicks = () => ConvertView.Preview.CurrentTicks;
        // The playhead buttons are enabled only while the preview reports loaded media, and they
        // follow each load or unload.
        ConvertView.Preview.LoadedChanged += () => vm.Convert.CanUsePlayhead = ConvertView.Preview.IsMediaLoaded;

        lastProAccess = vm.License.HasProAccess;
        // Queued to the dispatcher so the handler updates controls on the window's thread,
        // whichever thread raises the event.
        vm.License.Manager.Changed += () => Dispatcher.BeginInvoke(OnLicenseChanged);
        LanguageService.Changed += OnLanguageSwitched;
        // FillLicense takes its colours from ThemeService.Brush, so a theme switch must recolour
        // the licence text.
        ThemeService.Changed += FillLicense;
        vm.Watch.StateChanged += FillWatch;

        // "Shut down when done": the queue panel's switch arms it for one run; the countdown can cancel it.
        QueueShutdown.Confirm = () => new ShutdownCountdownWindow(60, this).ShowDialog() == true;
        // This is hooked to Click rather than to Checked, so the programmatic IsChecked change
        // below does not write back into Armed.
        ShutdownWhenDone.Click += (_, _) => QueueShutdown.Armed = ShutdownWhenDone.IsChecked == true;
        // Once a run ends, the switch shows whatever Armed holds at that point.
        vm.Convert.Queue.RunCompleted += _ => ShutdownWhenDone.IsChecked = QueueShutdown.Armed;

        LocalModelsHost.Content = new LocalModelManageList(LocalModels.All, true);
        ElevenLabsService.KeyChanged += OnElevenLabsKeyChanged;

        Loaded += OnLoaded;
        Closing += OnClosing;
        // These services are static, so their events would keep this window referenced after it
        // closes unless the handlers are removed here.
        Closed += (_, _) =>
        {
            LanguageService.Changed -= OnLanguageSwitched;
            ThemeService.Changed -= FillLicense;
            ElevenLabsService.KeyChanged -= OnElevenLabsKeyChanged;
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        FillSettings();
        // Without Pro the window starts on the player, as a licence change would put it there.
        vm.EnforceLicenseGate();
        vm.StartWatch();
        // The batch page is activated without awaiting, and only when batch is the current tool at
        // load.
        if (vm.IsBatch) _ = vm.Batch.ActivateAsync();
        // InitializeAsync locates ffmpeg before its first wait; files handed over at launch wait for that.
        var initializing = vm.Convert.InitializeAsync();
        ExternalEntryPoint.Attach(vm.HandleExternalAsync);
        await initializing;
        // The launch-time licence refresh runs only after the convert initialisation has finished.
        await vm.License.Manager.RefreshStatusOnLaunchAsync();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Both players are released before the window goes away.
        SubtitleView.DisposePlayer();
        ConvertView.Preview.DisposePlayer();
    }

    /// <summary>
    /// Example: going home sets ShowWorkspace to false while IsSubtitles stays true; the pair is
    /// then no longer both true, so the subtitle tab is left.
    /// </summary>
    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Leaving the subtitle tab (another tool, or home) silences its player and brings a
        // detached or full-screen picture back.
        if (e.PropertyName is nameof(MainViewModel.IsSubtitles) or nameof(MainViewModel.ShowWorkspace)
            && !(vm.IsSubtitles && vm.ShowWorkspace))
            SubtitleView.LeaveTab();
        // The convert preview is paused by the same rule, applied to its own page flag.
        if (e.PropertyName is nameof(MainViewModel.ShowConvertPage) or nameof(MainViewModel.ShowWorkspace)
            && !(vm.ShowConvertPage && vm.ShowWorkspace))
            ConvertView.Preview.Pause();
    }

    // ---------- licence ----------

    private void OnLicenseChanged()
    {
        // The gate, watching and batch credentials only follow a change of access, not every
        // activation phase.
        if (vm.License.HasProAccess != lastProAccess)
        {
            // The snapshot is updated before the notification, so a nested change event compares
            // against the new value.
            lastProAccess = vm.License.HasProAccess;
            vm.OnLicenseAccessChanged();
        }
        FillLicense();
    }

    /// <summary>
    /// Rebuilds the whole licence section from the manager's current state. It runs on licence
    /// changes, theme changes and every settings fill.
    /// </summary>
    private void FillLicense()
    {
        var m = vm.License.Manager;
        LicenseStatusText.Text = LicenseText.StatusLine(m.IsPro, m.StatusText, m.DaysRemaining, m.IsTrialActive, m.TrialDaysRemaining);
        LicenseStatusText.Foreground = ThemeService.Brush(LicenseText.StatusToken(m.IsPro, m.IsTrialActive));
        var phase = m.Phase;
        ActivationPhaseText.Text = phase.Message;
        ActivationPhaseText.Foreground = ThemeService.Brush(phase.IsError ? "Danger" : "TextSecondary");
        ConnectionStatusText.Text = m.ConnectionStatus ?? "";
        // Disabled while a phase is loading, so a second activation can't start over a running
        // one.
        ActivateButton.IsEnabled = !phase.IsLoading;
        OfflineRequestPanel.Visibility = m.CanRequestOfflineActivation ? Visibility.Visible : Visibility.Collapsed;
        // The request code is produced only while the offline panel is shown.
        if (m.CanRequestOfflineActivation) OfflineRequestCodeBox.Text = m.OfflineActivationRequestCodeText();
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        vm.License.Manager.ResetFailure();
        await vm.License.Manager.ActivateAsync(ActivationKeyBox.Text);
    }

    private void OnCopyRequestCode(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw COMException when another process holds the clipboard; the
        // failure is only logged.
        try { Clipboard.SetText(OfflineRequestCodeBox.Text); }
        catch (System.Runtime.InteropServices.COMException ex) { AppLog.Write("license", "copy request code failed: " + ex.Message); }
    }

    private void OnLicensePill(object sender, RoutedEventArgs e) => OpenSettings(scrollToLicense: true);

    // ---------- settings ----------

    private void OpenSettings(bool scrollToLicense)
    {
        // The controls are refilled on every open, so the overlay shows the stored values rather
        // than stale ones.
        FillSettings();
        SettingsPanel.Visibility = Visibility.Visible;
        if (scrollToLicense) LicenseHeader.BringIntoView();
    }

    private void OnCloseSettings(object sender, RoutedEventArgs e) => SettingsPanel.Visibility = Visibility.Collapsed;

    // The language box is refilled after its own selection change has finished.
    private void OnLanguageSwitched() => Dispatcher.BeginInvoke(FillSettings);

    /// <summary>
    /// FillWatch sets and clears `filling` itself, so it is called after the finally block; called
    /// inside it, its finally would drop the flag before this method's own fills were done.
    /// </summary>
    private void FillSettings()
    {
        // When no settings are held yet, they are loaded from the store for display.
        var settings = ThemeService.Settings ?? ThemeService.LoadSettings();
        filling = true;
        try
        {
            Fill(ThemeBox, ThemeKinds.All, ThemeKinds.DisplayName, settings.Theme);
            Fill(LanguageBox, AppLanguages.All, AppLanguages.DisplayName, LanguageService.Selected);
            Fill(GpuModeBox, Enum.GetValues<LocalAIGpuMode>(), GpuModeName, settings.LocalAIGpuMode);
            Fill(SegmentationBox, RecognitionSegmentations.All, RecognitionSegmentations.DisplayName, settings.RecognitionSegmentation);
            BatchNoticeBox.IsChecked = settings.NotifyOnBatchCompletion;
            UpdateCheckBox.IsChecked = settings.AutoCheckUpdates;
            // The text is empty when notifications are allowed.
            ToastPermissionText.Text = CompletionToast.QueryPermission() switch
            {
                ToastPermission.Denied => CompletionToast.DeniedDetail() ?? Loc.L("Windows 已禁止 Galvilia 发通知。"),
                ToastPermission.Unavailable => Loc.L("这个版本的 Windows 不支持通知。"),
                _ => "",
            };
            // The backend is chosen in the settings file; it is shown here, not switched.
            BackendText.Text = LocalAIBackend.UsesBreezeWhisper ? "BreezeWhisper" : Loc.L("内置（本机）");
        }
        finally { filling = false; }
        FillElevenLabsKey();
        FillWatch();
        FillLicense();
    }

    /// <summary>
    /// Any value other than Gpu or Cpu shows the automatic label.
    /// </summary>
    private static string GpuModeName(LocalAIGpuMode mode) => mode switch
    {
        LocalAIGpuMode.Gpu => Loc.L("只用 GPU"),
        LocalAIGpuMode.Cpu => Loc.L("只用 CPU"),
        _ => Loc.L("自动（先 GPU，失败再用 CPU）"),
    };

    /// <summary>Fills a combo box with values shown by their names and selects <paramref name="current"/>.</summary>
    private static void Fill<T>(ComboBox box, IEnumerable<T> values, Func<T, string> name, T current)
    {
        // Each item is a KeyValuePair: Value is shown, and Key comes back through SelectedValue as
        // the typed value.
        box.DisplayMemberPath = "Value";
        box.SelectedValuePath = "Key";
        // Replacing ItemsSource can raise SelectionChanged, which is why callers set `filling`
        // around this call.
        box.ItemsSource = values.Select(v => new KeyValuePair<T, string>(v, name(v))).ToList();
        // The item whose key equals `current` is selected; when none matches, the box is left with
        // no selection.
        box.SelectedValue = current;
    }

    private static bool Picked<T>(ComboBox box, out T value)
    {
        // When the selection is empty or of another type, this yields false with a default value.
        value = box.SelectedValue is T v ? v : default!;
        return box.SelectedValue is T;
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!filling && Picked(ThemeBox, out ThemeKind kind)) ThemeService.Apply(kind);
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!filling && Picked(LanguageBox, out AppLanguage language)) LanguageService.Apply(language);
    }

    private void OnGpuModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (filling || !Picked(GpuModeBox, out LocalAIGpuMode mode)) return;
        // When no settings are held, the choice is not persisted, but the live backend still
        // switches.
        ThemeService.Settings?.SetLocalAIGpuMode(mode);
        LocalAIBackend.GpuMode = mode;
        AppLog.Write("settings", "localAIGpuMode=" + LocalAIGpuModes.Key(mode));
    }

    private void OnSegmentationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (filling || !Picked(SegmentationBox, out RecognitionSegmentation mode)) return;
        ThemeService.Settings?.SetRecognitionSegmentation(mode);
        RecognitionSegmentations.Current = mode;
        AppLog.Write("settings", "recognitionSegmentation=" + RecognitionSegmentations.Key(mode));
    }

    private void OnBatchNoticeClick(object sender, RoutedEventArgs e) =>
        ThemeService.Settings?.SetNotifyOnBatchCompletion(BatchNoticeBox.IsChecked == true);

    private void OnUpdateCheckClick(object sender, RoutedEventArgs e) =>
        ThemeService.Settings?.SetAutoCheckUpdates(UpdateCheckBox.IsChecked == true);

    private async void OnExportDiagnostics(object sender, RoutedEventArgs e)
    {
        // The default name is the date and time of export (year-month-day, then
        // hour-minute-second), so repeated exports don't collide.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.L("导出诊断报告"),
            FileName = $"Galvilia-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            Filter = Loc.L("文本文件|*.txt"),
        };
        if (dialog.ShowDialog(this) != true) return;
        // The button stays disabled until the export finishes or fails, so two exports can't
        // overlap.
        ExportDiagnosticsButton.IsEnabled = false;
        try
        {
            var report = await DiagnosticReportService.BuildAsync(vm);
            await File.WriteAllTextAsync(dialog.FileName, report);
            // Opens Explorer with the written file selected.
            Process.Start("explorer.exe", $"/select,\"{dialog.FileName}\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("diagnostics", "export failed: " + ex.Message);
            ThemedDialog.Warn(Loc.L("诊断报告写不进这个位置，请换一个文件夹。"), Loc.L("导出诊断报告"));
        }
        finally { ExportDiagnosticsButton.IsEnabled = true; }
    }

    // ---------- generate subtitles ----------

    private void FillElevenLabsKey()
    {
        var key = ElevenLabsService.LoadKey();
        // A saved key is shown only in masked form; an empty stored key reads as not saved.
        ElevenLabsKeyText.Text = key.Length > 0
            ? Loc.Lf("已保存：{0}。留空再保存即可删除。", TranslationCredentials.Mask(key))
            : Loc.L("还没有保存。");
    }

    // The key can also be saved from the generate-subtitles window, on any thread.
    private void OnElevenLabsKeyChanged() => Dispatcher.BeginInvoke(FillElevenLabsKey);

    private void OnSaveElevenLabsKey(object sender, RoutedEventArgs e)
    {
        // SaveKey returns a failure message, or null on success.
        if (ElevenLabsService.SaveKey(ElevenLabsKeyBox.Password) is { } failure)
        {
            ElevenLabsKeyText.Text = Loc.Lf("API Key 没能保存：{0}", failure);
            return;
        }
        // The box is cleared only after a successful save, so a failed entry stays in place for
        // another try.
        ElevenLabsKeyBox.Clear();
    }

    // ---------- watch folder ----------

    private void FillWatch()
    {
        // This runs from the watch StateChanged event as well as from FillSettings, so the
        // controls track changes made elsewhere.
        var config = vm.Watch.Manager.Config;
        filling = true;
        try
        {
            WatchEnabledBox.IsChecked = config.IsEnabled;
            WatchMoveBox.IsChecked = config.MoveSourceAfterSuccess;
            // Each kind is labelled with the Summary of the current preset with that kind swapped
            // in, so the labels reflect the current container and other fields.
            Fill(WatchKindBox, Enum.GetValues<WatchActionKind>(), k => (config.Preset with { Kind = k }).Summary, config.Preset.Kind);
            Fill(WatchContainerBox, WatchAction.Containers, c => c.ToUpperInvariant(), config.Preset.Container);
        }
        finally { filling = false; }
    }

    private void OnPickWorkspace(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.L("选择自动处理的工作区文件夹") };
        if (dialog.ShowDialog(this) != true) return;
        // A non-null result is a problem to show; the workspace is then left as it was.
        if (vm.Watch.Manager.SetWorkspace(dialog.FolderName) is { } problem)
            ThemedDialog.Warn((string)problem, Loc.L("自动处理"));
    }

    private void OnClearWorkspace(object sender, RoutedEventArgs e) => vm.Watch.Manager.ClearConfiguration();

    private void OnWatchEnabledClick(object sender, RoutedEventArgs e) => vm.Watch.Manager.SetEnabled(WatchEnabledBox.IsChecked == true);

    private void OnWatchMoveClick(object sender, RoutedEventArgs e) => vm.Watch.Manager.SetMoveSourceAfterSuccess(WatchMoveBox.IsChecked == true);

    private void OnWatchPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both boxes need a selection before the preset is updated, so a half-filled pair never
        // reaches the manager.
        if (filling || !Picked(WatchKindBox, out WatchActionKind kind) || !Picked(WatchContainerBox, out string? container)) return;
        // The `with` expression keeps the preset's other fields and changes only the kind and the
        // container.
        vm.Watch.Manager.UpdatePreset(vm.Watch.Manager.Config.Preset with { Kind = kind, Container = container! });
    }

    private void OnWatchRetry(object sender, RoutedEventArgs e) => vm.Watch.Manager.RetryFailed();

    private void OnWatchOpenQueue(object sender, RoutedEventArgs e)
    {
        // The overlay is closed before the queue opens.
        SettingsPanel.Visibility = Visibility.Collapsed;
        vm.Watch.OpenQueue?.Invoke();
    }
}
