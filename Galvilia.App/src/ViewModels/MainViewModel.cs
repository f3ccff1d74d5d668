/*
 * Root view model that builds the convert and subtitle view models and wires them to the license,
 * the background convert queue, a batch subtitle manager and a watch folder manager, mostly
 * through delegates that read current state each time they are called. Mode and IsShowingHome
 * drive a set of derived visibility flags, and their change handlers raise those flags'
 * notifications. Without pro access the user is pinned to the player page: leaving it is undone on
 * the UI dispatcher and explained with a warning. Shell commands, external open requests and files
 * dropped on home cards are routed into whichever tool the current mode selects.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Integration;
using Galvilia.Core.Licensing;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Queue;
using Galvilia.Core.Batch;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Galvilia.Core.Import;
using Galvilia.Core.Watch;

namespace Galvilia.App.ViewModels;

public partial class MainViewModel : LocalizedObservable
{
    /// <summary>
    /// Set by StartWatch; after that, license changes restart the watch manager instead of only
    /// refreshing its view.
    /// </summary>
    bool watchStarted;

    public ConvertViewModel Convert { get; }
    public LicenseViewModel License { get; }
    public SubtitleViewModel Subtitles { get; }
    public BatchSubtitleViewModel Batch { get; }
    public WatchFolderViewModel Watch { get; }
    public UpdateViewModel Update { get; }

    public bool ShowWorkspace => !IsShowingHome;

    public bool IsConvert => Mode == AppMode.Convert;
    public bool ShowConvertTools => IsConvert && !IsShowingHome;
    public bool IsSubtitles => Mode == AppMode.Subtitles;
    public bool IsBatch => Mode == AppMode.BatchSubtitles;
    public bool IsPlayer => Mode == AppMode.Player;

    public bool ShowConvertPage => IsConvert || IsPlayer;

    /// <summary>
    /// Depends on both Mode and Subtitles.IsFocusMode, so it is re-raised from ModeChangedCore and
    /// from the Subtitles PropertyChanged handler.
    /// </summary>
    public bool ShowTopBar => !IsSubtitles || !Subtitles.IsFocusMode;

    public Action? ShowSettings { get; set; }

    public MainViewModel()
    {
        Convert = new ConvertViewModel();
        Subtitles = new SubtitleViewModel();
        // Writing the backing fields skips OnModeChanged and OnIsShowingHomeChanged, which read
        // License and Batch before they are assigned.
        mode = AppMode.Convert;
        isShowingHome = true;

        // Batch is assigned at the end of the constructor, so the busy check uses a
        // null-conditional and counts a missing Batch as not busy.
        Update = new UpdateViewModel(
            () => Convert.Queue.UnfinishedCount > 0 || (Batch?.IsBusy ?? false));

        var license = LicenseService.Create();
        License = new LicenseViewModel(license);
        // Checked on every enqueue, so a license change takes effect without rewiring.
        Convert.Queue.AcceptsNewJobs = () => license.HasProAccess;
        // Null means enqueueing is allowed; otherwise the localized rejection text is returned.
        Subtitles.EnqueueBlockedReason = () =>
            license.HasProAccess ? null : LocText.Of(() => LicenseText.QueueRejected);
        Subtitles.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SubtitleViewModel.IsFocusMode))
                OnPropertyChanged(nameof(ShowTopBar));
        };
        // 只连接后台转码入队，不借用前台批量队列。
        Subtitles.EnqueueJob = (request, label, note) =>
        {
            // Null means nothing was queued, the same meaning the watch Enqueue delegate below
            // gives a null TryEnqueue result.
            if (!Convert.EncodersReady) return null;
            return Convert.Queue.TryEnqueue(request, label, note, startImmediately: false);
        };
        Subtitles.EncodersReadyQuery = () => Convert.EncodersReady;
        Subtitles.UsableH264EncodersQuery = () => Convert.UsableH264EncoderNames;
        Subtitles.OpenQueue = () => Convert.IsQueuePanelOpen = true;
        Subtitles.BurnProgress.Attach(Convert.Queue);
        Subtitles.BurnProgress.OpenQueue = () => Convert.IsQueuePanelOpen = true;
        // The chained assignment gives both view models one delegate, so any file arrival leaves
        // the home screen.
        Convert.FilesArriving = Subtitles.FilesArriving = () => IsShowingHome = false;

        // One credential store is shared by the batch services and BatchSubtitleViewModel.
        var keys = new DpapiCredentialStore(AppPaths.TranslationKeysFile);
        // The with expression copies the default endpoints and replaces only the BreezeWhisper
        // client factory.
        var endpoints = TranslationEndpoints.Default with
        {
            BreezeWhisper = BreezeWhisperService.CreateClient
        };
        var translator = new SubtitleTranslator(
            id => TranslationAdapterFactory.Create(id, endpoints));
        IReadOnlyList<SubtitleFontOption> subtitleFonts =
            SubtitleFontCatalog.Discover(AppPaths.FontsDir);
        // Paths falls back to an ffmpeg subfolder when Locate finds nothing, but the ffmpeg
        // variable below stays null in that case, leaving no recognizer and making probes throw.
        var batchServices = new BatchServices
        {
            Paths = FfmpegPaths.Locate(AppContext.BaseDirectory)
                ?? FfmpegPaths.FromDirectory(System.IO.Path.Combine(AppContext.BaseDirectory, "ffmpeg")),
            LogDirectory = AppPaths.LogDir,
            Encoders = () => Convert.EncoderResult,
            Font = SubtitleFontCatalog.Resolve(subtitleFonts, null),
            Fonts = subtitleFonts,
            FontsDir = AppPaths.FontsDir,
            Credentials = keys,
            Translate = (cues, request, progress, ct) =>
            {
                // A new runner is built for each translation call.
                var runner = new SubtitleTranslationRunner(
                    translator,
                    new DeepLDocumentTranslator(endpoints))
                {
                    Log = m => AppLog.Write("batch", m)
                };
                runner.Log = m => AppLog.Write("batch", m);
                return runner.RunAsync(cues, request, progress, ct);
            },
            Log = m => AppLog.Write("batch", m),
            FastStart = () => Convert.FastStartEnabled,
            HasProAccess = () => license.HasProAccess
        };
        var ffmpeg = FfmpegPaths.Locate(AppContext.BaseDirectory);
        // Without ffmpeg there is no recognizer; otherwise the backend is picked once, here, from
        // LocalAIBackend.UsesBreezeWhisper.
        batchServices.Recognizer = ffmpeg is null
            ? null
            : LocalAIBackend.UsesBreezeWhisper
                ? new BreezeWhisperBatchRecognizer(
                    BreezeWhisperService.CreateClient,
                    ffmpeg,
                    BreezeWhisperService.RememberedChoice,
                    BreezeWhisperService.ZhVariant,
                    BreezeWhisperService.ClientVersion)
                : new LocalBatchRecognizer(
                    ffmpeg,
                    BreezeWhisperService.RememberedChoice,
                    BreezeWhisperService.ZhVariant,
                    m => AppLog.Write("localai", m));
        var batchManager = new BatchSubtitleManager(batchServices);
        // Posted to the UI dispatcher because the handler reads MainWindow and shows UI.
        batchManager.RunFinished += summary =>
        {
            (Application.Current?.Dispatcher)?.BeginInvoke(() =>
            {
                // With no settings loaded, completion notices default to enabled.
                var enabled = ThemeService.Settings?.NotifyOnBatchCompletion ?? true;
                // 窗口在前台就等用户自己看着结果，不重复打扰。
                var appFocused = Application.Current?.MainWindow?.IsActive ?? false;
                if (!CompletionNotice.ShouldNotify(enabled, summary, appFocused))
                {
                    // Skipped notices are logged with every input that went into the decision.
                    AppLog.Write("notify",
                        $"not sent: enabled={enabled} stopped={summary.WasStopped} " +
                        $"finished={summary.Finished} failed={summary.Failed} appActive={appFocused}");
                    return;
                }
                CompletionToast.TryShow(
                    CompletionNotice.Title,
                    CompletionNotice.SummaryBody(summary.Finished, summary.Failed, summary.OutputFolderName));
            });
        };

        // Captured once; falls back to the constructing thread's dispatcher when no Application
        // exists.
        var dispatcher = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
        bool watchAllowed() => license.HasProAccess;
        var watchManager = new WatchFolderManager(
            new WatchFolderServices
            {
                Probe = (file, ct) =>
                    ffmpeg is null
                        ? throw new InvalidOperationException(Loc.L("程序文件不完整，请重新安装 Galvilia。"))
                        : MediaProbe.ProbeAsync(ffmpeg, file, ct),
                Enqueue = (request, label) => dispatcher.Invoke(() =>
                    Convert.EncodersReady && Convert.Queue.TryEnqueue(
                        request, label, null, startImmediately: false) is not null),
                FastStart = () => dispatcher.Invoke(() => Convert.FastStartEnabled),
                HasProAccess = watchAllowed,
                Log = m => AppLog.Write("watch", m)
            },
            new WatchFolderStore(AppPaths.WatchFolderFile));
        Watch = new WatchFolderViewModel(watchManager)
        {
            OpenQueue = () => Convert.IsQueuePanelOpen = true
        };
        // Every finished queue job is reported to the watch manager; a job without an outcome
        // passes null path and message.
        Convert.Queue.JobFinished += job => watchManager.HandleJobFinished(
            job.Request, job.State, job.Outcome?.OutputPath, job.Outcome?.UserMessage);
        Convert.WatchPendingCount = () => Watch.PendingCount;
        Watch.StateChanged += Convert.NotifyQueueLabels;
        // Assigned last; the Update busy check and ModeChangedCore both read Batch.
        Batch = new BatchSubtitleViewModel(batchManager, keys)
        {
            OwnerWindow = () => Application.Current?.MainWindow,
            FilesArriving = () => IsShowingHome = false,
            OpenApiSettingsWindow = provider =>
            {
                new TranslationSettingsWindow(Subtitles, provider, Application.Current?.MainWindow).ShowDialog();
                // 弹层里可能保存/清除了 DeepL 密钥；重新判断一次格式下拉里是否该出 DeepL 输入框。
                Batch.CredentialsChanged();
            }
        };
    }

    [ObservableProperty]
    AppMode mode;

    /// <summary>
    /// Example without pro access, Player to Subtitles: the flag is set, the handler returns
    /// without raising derived flags, and the posted callback sets Player again. That nested change
    /// skips both gate branches because the flag is still true, runs ModeChangedCore, then the flag
    /// is cleared and the alert shown.
    /// </summary>
    partial void OnModeChanged(AppMode oldValue, AppMode newValue)
    {
        if (newValue != AppMode.Player && oldValue == AppMode.Player && !License.HasProAccess
            && !revertingToPlayer)
        {
            // 无有效订阅时不能离开媒体播放页；钉回播放页，再提示原因。
            revertingToPlayer = true;
            (Application.Current?.Dispatcher)?.BeginInvoke(() =>
            {
                Mode = AppMode.Player;
                revertingToPlayer = false;
                ShowGateAlert();
            });
            return;
        }
        // Entering the player from another mode without pro access is allowed but still explained
        // with the alert.
        if (newValue == AppMode.Player && oldValue != AppMode.Player && !License.HasProAccess && !revertingToPlayer)
            (Application.Current?.Dispatcher)?.BeginInvoke(ShowGateAlert);
        ModeChangedCore(newValue);
    }

    static void ShowGateAlert()
    {
        AppLog.Write("license", "gate: paid tab blocked, staying on player");
        ThemedDialog.Warn(LicenseText.GateMessage, LicenseText.GateTitle);
    }

    /// <summary>
    /// True only while a posted revert to Player is pending; EnterFromHome also checks it to detect
    /// a blocked switch.
    /// </summary>
    bool revertingToPlayer;

    void ModeChangedCore(AppMode value)
    {
        AppLog.Write("app", $"mode -> {value}");
        OnPropertyChanged(nameof(IsConvert));
        OnPropertyChanged(nameof(ShowConvertTools));
        OnPropertyChanged(nameof(IsSubtitles));
        OnPropertyChanged(nameof(IsBatch));
        OnPropertyChanged(nameof(IsPlayer));
        OnPropertyChanged(nameof(ShowConvertPage));
        Convert.IsPlayerMode = value == AppMode.Player;
        // ActivateAsync is started without awaiting.
        if (value == AppMode.BatchSubtitles) Batch.ActivateAsync();
        OnPropertyChanged(nameof(ShowTopBar));
        // The subtitle tab counts as active only when it is selected and the home screen is
        // hidden.
        Subtitles.IsActiveTab = value == AppMode.Subtitles && !IsShowingHome;
    }

    [ObservableProperty]
    bool isShowingHome;

    partial void OnIsShowingHomeChanged(bool value)
    {
        if (value) AppLog.Write("app", "back to home");
        OnPropertyChanged(nameof(ShowWorkspace));
        OnPropertyChanged(nameof(ShowConvertTools));
        // Mirrors ModeChangedCore so the active state follows both Mode and the home screen.
        Subtitles.IsActiveTab = IsSubtitles && !value;
    }

    [RelayCommand]
    void OpenSettings() => ShowSettings?.Invoke();

    public Action? ShowShortcuts { get; set; }

    [RelayCommand]
    void OpenShortcuts() => ShowShortcuts?.Invoke();

    [RelayCommand]
    void ImportShortcut()
    {
        // Player and Convert modes both fall through to picking files for conversion.
        var command = Mode switch
        {
            AppMode.Subtitles => Subtitles.ImportVideoCommand,
            AppMode.BatchSubtitles => Batch.AddVideosCommand,
            _ => Convert.PickFilesCommand
        };
        if (command.CanExecute(null)) command.Execute(null);
    }

    [RelayCommand(CanExecute = nameof(CanSelectAllShortcut))]
    void SelectAllShortcut()
    {
        if (IsSubtitles)
        {
            if (Subtitles.SelectAllCommand.CanExecute(null))
                Subtitles.SelectAllCommand.Execute(null);
        }
        else
            Convert.SelectAllVisible();
    }

    /// <summary>
    /// False on the home screen; in Player or BatchSubtitles mode neither branch applies, so the
    /// shortcut is disabled.
    /// </summary>
    bool CanSelectAllShortcut() => !IsShowingHome && ((IsSubtitles && Subtitles.SelectAllCommand.CanExecute(null))
        || (IsConvert && Convert.HasItems));

    public async Task HandleExternalAsync(ExternalRequest request)
    {
        // Folders are accepted only for the Open intent; other intents take files only.
        var intake = ExternalFileIntake.Classify(
            request.Paths,
            MediaFolderScanner.ReadableExtensions,
            allowDirectories: request.Intent == ExternalIntent.Open);
        AppLog.Write("external",
            $"handle intent={request.Intent} files={intake.Files.Count} folders={intake.Folders.Count} " +
            $"rejected={intake.Rejections.Count}" +
            string.Concat(intake.Rejections.Select(r => $" | {r.Path}: {r.ReasonText}")));
        // When nothing was accepted, a warning is shown only if a rejection message exists.
        if (!intake.HasAccepted)
        {
            var warning = ExternalFileIntake.RejectionMessage(intake);
            if (warning is not null)
                ThemedDialog.Warn(warning, ExternalFileIntake.RejectionTitle);
            return;
        }
        // 系统菜单是明确的工作意图，把已有主窗切换到对应工具页。
        if (request.Intent != ExternalIntent.Open)
            Mode = AppMode.Convert;
        else if (Mode != AppMode.Player || License.HasProAccess)
            Mode = AppMode.Convert;
        // Files and folders go in as one list; only files are then selected.
        await Convert.ImportAsync([.. intake.Files, .. intake.Folders]);
        if (intake.Files.Count > 0)
            Convert.SelectPaths(intake.Files);
        // Compress and Remux also preset the convert mode; Open leaves it unchanged.
        if (request.Intent == ExternalIntent.Compress) Convert.SelectedMode = ConvertMode.Reencode;
        else if (request.Intent == ExternalIntent.Remux) Convert.SelectedMode = ConvertMode.Remux;
    }

    public bool EnterFromHome(AppMode target)
    {
        // Reading Mode back shows whether the change stuck; during a pending revert Mode already
        // holds the target, so revertingToPlayer must be checked as well. Example: no pro, Player
        // to Subtitles returns false and the home screen stays.
        Mode = target;
        if (Mode != target || revertingToPlayer) return false;
        IsShowingHome = false;
        AppLog.Write("app", $"enter mode {target} from home");
        return true;
    }

    [RelayCommand]
    void EnterMode(AppMode target) => EnterFromHome(target);

    [RelayCommand]
    void GoHome() => IsShowingHome = true;

    public async Task EnterFromHomeWithFilesAsync(AppMode target, IReadOnlyList<string> files)
    {
        // Dropped files are ignored if the mode switch was blocked.
        if (!EnterFromHome(target) || files.Count == 0) return;
        AppLog.Write("app", $"files dropped on home card {target}: {files.Count}");
        switch (target)
        {
            case AppMode.Subtitles:
                await Subtitles.ImportDroppedAsync(files);
                break;
            case AppMode.BatchSubtitles:
                // Awaited before accepting files, unlike the unawaited activation in
                // ModeChangedCore.
                await Batch.ActivateAsync();
                await Batch.AcceptDroppedAsync(files);
                break;
            default:
                // Files dropped while a scan is running are dropped silently.
                if (!Convert.IsScanning) await Convert.ImportAsync(files);
                break;
        }
    }

    [RelayCommand]
    void ConvertThisFile() => Mode = AppMode.Convert;

    public void StartWatch()
    {
        // Marks the watch as started so later license changes restart it through
        // StartIfConfigured.
        watchStarted = true;
        Watch.Manager.StartIfConfigured();
    }

    public void OnLicenseAccessChanged()
    {
        // Before StartWatch, a license change only refreshes the watch view.
        if (watchStarted) Watch.Manager.StartIfConfigured();
        else Watch.Refresh();
        Batch.CredentialsChanged();
        EnforceLicenseGate();
    }

    /// <summary>仅订阅无效时把用户留在媒体播放页。</summary>
    public void EnforceLicenseGate()
    {
        // Moving a non-pro user to Player goes through the second OnModeChanged branch, so the
        // gate alert is shown.
        if (Mode == AppMode.Player || License.HasProAccess) return;
        Mode = AppMode.Player;
    }
}
