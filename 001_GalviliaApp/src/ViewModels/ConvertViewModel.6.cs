using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core;
using Galvilia.Core.Convert;
using Galvilia.Core.Internal;
using Galvilia.Core.Presentation;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels
{
    public partial class ConvertViewModel : LocalizedObservable
    {
        // MARK: Observable Properties (ObservableObject)

        [ObservableProperty]
        private int targetHeightChoice = 1080;

        [ObservableProperty]
        private ReencodeTargetMode targetMode = ReencodeTargetMode.ResolutionPreset;

        /// <summary>
        /// Starts at half of the source when the target is set as a ratio.
        /// </summary>
        [ObservableProperty]
        private int ratioPercent = 50;

        /// <summary>
        /// Kept as text so partial or invalid input can sit in the box while it is being edited.
        /// </summary>
        [ObservableProperty]
        private string capMBText = "128";

        [ObservableProperty]
        private string manualKbpsText = "";

        // MARK: Queue Panel Properties (₿3)

        [ObservableProperty]
        private string? qualityRiskText = "";

        [ObservableProperty]
        private string? qualityNoteText = "";

        [ObservableProperty]
        private string? reencodeNotes = "";

        [ObservableProperty]
        private bool hevcAvailable = false;

        // MARK: Audio Selection (₿14)

        [ObservableProperty]
        private AudioPick audioPick = AudioPick.Ordinal;

        [ObservableProperty]
        private int audioOrdinal = 0;

        [ObservableProperty]
        private int explicitAudioIndex = 0;

        [ObservableProperty]
        private AudioExportFormat audioFormat = AudioExportFormat.M4a;

        // MARK: Output conditions (₿4)

        [ObservableProperty]
        private bool fastStartEnabled = true;

        [ObservableProperty]
        private CompletionAction completionAction = CompletionAction.None;

        [ObservableProperty]
        private bool infoDetailed;

        [ObservableProperty]
        private string infoSimpleText;

        [ObservableProperty]
        private IReadOnlyList<InfoRow> infoRows;

        [ObservableProperty]
        private string? enqueuedMessage;

        [ObservableProperty]
        private string resultTitle;

        [ObservableProperty]
        private string resultMessage;

        [ObservableProperty]
        private string resultDetail;

        [ObservableProperty]
        private string? outputPath;

        [ObservableProperty]
        private string? logPath;

        [ObservableProperty]
        private bool isQueuePanelOpen;

        // MARK: Edit Tab — Trim (₿23)

        [ObservableProperty]
        private bool trimEnabled;

        [ObservableProperty]
        private string trimStartText;

        [ObservableProperty]
        private string trimEndText;

        [ObservableProperty]
        private string? trimStatusText;

        [ObservableProperty]
        private string? trimHintText;

        [ObservableProperty]
        private TrimStatusKind trimStatusKind;

        [ObservableProperty]
        private bool canUsePlayhead;

        [ObservableProperty]
        private string statusLineText;

        [ObservableProperty]
        private StatusTone statusTone;

        /// <summary>
        /// Every preview, thumbnail, trim and enqueue command depends on having a focused item, so
        /// each one re-queries CanExecute whenever focus changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowResultOverFocusedPreview))]
        [NotifyPropertyChangedFor(nameof(ShowConvertWorkingPanel))]
        [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoThumbBackCommand))]
        [NotifyCanExecuteChangedFor(nameof(GoThumbForwardCommand))]
        [NotifyCanExecuteChangedFor(nameof(StepPreviewBackCommand))]
        [NotifyCanExecuteChangedFor(nameof(StepPreviewForwardCommand))]
        [NotifyCanExecuteChangedFor(nameof(SetTrimStartCommand))]
        [NotifyCanExecuteChangedFor(nameof(SetTrimEndCommand))]
        [NotifyCanExecuteChangedFor(nameof(ClearTrimCommand))]
        [NotifyCanExecuteChangedFor(nameof(EnqueueCommand))]
        private MediaItemViewModel? focused;

        /// <summary>
        /// Clears the flag on the item losing focus before setting it on the new one, so at most
        /// one item shows as focused; either side may be null when focus is first set or cleared.
        /// </summary>
        partial void OnFocusedChanged(MediaItemViewModel? oldValue, MediaItemViewModel? newValue)
        {
            if (oldValue != null)
            {
                oldValue.IsFocused = false;
            }
            if (newValue != null)
            {
                newValue.IsFocused = true;
            }
            // Runs after both flags are updated, so the preview and info panels are rebuilt
            // against the item that now holds focus.
            ShowFocused();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Re-runs the filter on the visible view; the backing item list is not changed.
            VisibleItems.Refresh();
        }

        partial void OnIncludeSubfoldersChanged(bool value)
        {
            // Persists the choice as soon as it is toggled, so it carries over to later imports
            // without a separate save step.
            ImportSettings.SaveIncludeSubfolders(value);
        }

        partial void OnIsScanningChanged(bool value)
        {
            // The import button label depends on the scanning state, so it is raised by hand here.
            OnPropertyChanged(nameof(ImportButtonText));
            // Both pickers are re-evaluated so a new import cannot start while a scan is running.
            PickFilesCommand.NotifyCanExecuteChanged();
            PickFoldersCommand.NotifyCanExecuteChanged();
        }
    }
}
