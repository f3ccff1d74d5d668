/*
 * Command handlers for the subtitle editor, each exposed to the view as a relay command whose
 * CanExecute method, when named, gates it. Most handlers change state directly and then call
 * Notify or RefreshCommands so bindings and command availability catch up. Others hand a
 * WorkspaceCommand to workspace.Dispatch and pass the result to Apply. File imports open a modal
 * dialog, log only the file name to the session, and turn the read failures they catch into a
 * logged rejection plus a message.
 */
namespace Galvilia.App.ViewModels;

using CommunityToolkit.Mvvm.Input;
using Galvilia.Aas.Execution;
using Galvilia.App.Services;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Microsoft.Win32;
using System.IO;
using GalviliaAppResources = Galvilia.App.Resources;
using static Galvilia.Core.Subtitles.CueColumns;
using static Galvilia.Core.Subtitles.SelectionService;
using CoreCommandCategory = Galvilia.Core.Subtitles.SubtitleCommandCategory;

public partial class SubtitleViewModel
{
    [RelayCommand(CanExecute = nameof(CanBurn))]
    private void BurnVideo()
    {
        // ConfirmBurn's result is compared with true, so a refusal and a null result both cancel.
        if (_window.ConfirmBurn(Video!.FileName) != true)
        {
            return;
        }

        if (BurningInspector is null)
        {
            return;
        }

        // BurningInspector is invoked to build the inspector that is opened on top of the host.
        _host.OpenTop(BurningInspector());
    }

    [RelayCommand]
    private void OpenQueuePanel() => _ = _window.ToggleQueue();

    [RelayCommand]
    private void ToggleDensity()
    {
        // The density is read back from what the settings toggle returns, so the table follows the
        // stored value. Commands and bindings are refreshed afterwards.
        TableDensity = settings.ToggleDensity().Density;
        RefreshCommands();
        Notify();
    }

    [RelayCommand]
    private async Task ImportVideo()
    {
        var dialog = new OpenFileDialog
        {
            Title = GalviliaAppResources.ChooseVideoFile,
            Filter = MediaSupport.VideoDialogFilter,
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(_window) is not true)
        {
            return;
        }

        // Only the file name is logged — never the full path (privacy rule).
        var name = Path.GetFileName(dialog.FileName);
        _session.Log("AddingVideo", name);
        // IsCheckingFile stays true for the whole await. The finally block clears it on success,
        // on the caught errors, and on any other exception that escapes.
        IsCheckingFile = true;
        try
        {
            var probe = await _session.OpenVideoAsync(dialog.FileName);
            _session.Log(probe.Outcome == MediaIngestOutcome.Accepted ? "VideoAccepted" : "VideoRejected", name);
            if (probe.Outcome == MediaIngestOutcome.Accepted)
            {
                // Saved cues are restored only for an accepted video. The trust command below is
                // dispatched whatever the outcome, as long as no exception was thrown.
                RestoreCuesFromDisk();
            }
            Apply(workspace.Dispatch(WorkspaceCommand.TrustCurrentVideo()));
        }
        catch (IOException ex)
        {
            // Only I/O and access errors are caught. Each logs a rejection and passes a message to
            // SetToolVersions.
            _session.Log("VideoRejected", name);
            _session.SetToolVersions($"파일을 읽을 수 없습니다: {ex.Message}");
        }
        catch (UnauthorizedAccessException)
        {
            _session.Log("VideoRejected", name);
            _session.SetToolVersions("파일을 읽을 권한이 없습니다.");
        }
        finally
        {
            IsCheckingFile = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void ImportSrt()
    {
        var dialog = new OpenFileDialog
        {
            Title = "SRT 또는 VTT 파일 선택",
            Filter = "자막 파일 (*.srt;*.vtt)|*.srt;*.vtt",
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(_window) is not true)
        {
            return;
        }

        var name = Path.GetFileName(dialog.FileName);
        _session.Log("ImportingSubtitle", name);
        try
        {
            // The old count is taken first, and the import runs before anything is removed. A
            // FileFormatException therefore leaves the current cues untouched. On success the
            // first previousCount cues, the old ones, are dropped and the imported cues appended.
            var previousCount = Document.Cues.Count;
            var document = SaveAndTrust(() => SubtitleImporter.ImportFile(dialog.FileName, VideoDurationSeconds));
            Document.RemoveRange(0, previousCount);
            Document.AddRange(document.Cues);
            Document.RebaseTextStyles(SubtitleCompareIdentity.Instance);
            // Imported split rules equal to RespectExistingLineBreaks are stored with Enabled set
            // to false. Any other rules are stored as imported.
            Document.ReplaceSplitRules(document.SplitRules == RespectExistingLineBreaks
                ? document.SplitRules with { Enabled = false }
                : document.SplitRules);
            DisplayMode = document.ExportMode;
            FontSize = Document.DisplayFontSizePt;
            VerticalPosition = Document.DisplayVerticalPosition;
            Emphasis = Document.EmphasisStyle;
            // Auto emphasis is on for every display mode except one that normalizes to BurnedOnly.
            AutoEmphases =
                SubtitleExportModes.Normalize(DisplayMode) != SubtitleExportMode.BurnedOnly;
            SetFont(SubtitleFontCatalog.Resolve(FontOptions, Document.FontFamily));
            // FirstOrDefault passes null when the file produced no cues.
            SelectOnly(Document.Cues.FirstOrDefault());
            _session.Log("SubtitleImported", name, document.Cues.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (FileFormatException ex)
        {
            _session.Log(ex.Diagnostic.Code, name);
            _session.SetToolVersions(ex.Diagnostic.Message);
            // Unreadable files get their own title. The four listed diagnostic codes show a
            // compact dialog, and every other code shows a non-compact one.
            _window.ShowDialog(
                ex.Diagnostic.Code is SubtitleDiagnosticCodes.UnreadableFile ? "파일을 읽을 수 없음" : "자막 파일 형식을 읽을 수 없음",
                ex.Diagnostic.Message,
                compact: ex.Diagnostic.Code is SubtitleDiagnosticCodes.MissingExtension or SubtitleDiagnosticCodes.NoTimingLine or SubtitleDiagnosticCodes.NoUsableCue or SubtitleDiagnosticCodes.UnreadableFile);
        }
    }

    [RelayCommand(CanExecute = nameof(CanGenerateSubtitles))]
    private void GenerateSubtitles()
    {
        var name = Path.GetFileName(VideoPath);
        // Only the video's file name is queued and logged, not its path.
        _runtime.EnqueueAction(name);
        _runtime.Log("FoundAction", name);
    }

    [RelayCommand(CanExecute = nameof(HasCues))]
    private void ClearSubtitles()
    {
        // An empty document returns here, so no clear command is dispatched.
        if (Document.Count == 0)
        {
            return;
        }

        Apply(workspace.Dispatch(WorkspaceCommand.ClearCues()));
    }

    [RelayCommand]
    private void ToggleTimeSort() => ToggleSort(Start);

    [RelayCommand]
    private void SortCount(string? column) =>
        ToggleSort(column switch
        {
            nameof(Start) => Start,
            nameof(End) => End,
            nameof(Duration) => Duration,
            _ => Order,
        });

    [RelayCommand]
    private void ToggleMark(CueRowViewModel? row)
    {
        if (row?.Source is not { } cue)
        {
            return;
        }

        // The selection toggle and the mark toggle both use the cue id. The resulting marked ids
        // and pointer are then written back through ReplaceMarks.
        var marks = Document.Marks;
        ToggleInternalSelection(cue.Id);
        marks.Toggle(cue.Id);
        Document.ReplaceMarks(marks.MarkedIds, marks.Pointer);
        Notify();
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() { if (_history.Undo()) { Notify(); } }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() { if (_history.Redo()) { Notify(); } }

    [RelayCommand(CanExecute = nameof(CanSelectAll))]
    private void SelectAll()
    {
        SelectAllShown();
        Notify();
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void CopySelected()
    {
        // The active column turns the selected rows, in table order, into one clipboard text.
        ClipboardService.SetText(ActiveColumn.Copy(SelectedRowsInOrder()));
        Status = "선택한 자막을 클립보드에 복사했습니다.";
    }

    [RelayCommand(CanExecute = nameof(CanPaste))]
    private void Paste()
    {
        if (!ClipboardService.ContainsText())
        {
            return;
        }

        // Text that ActiveColumn cannot parse changes no cue. It only sets a status naming the
        // column.
        if (ActiveColumn.ParsePaste(ClipboardService.GetText()) is not { } values)
        {
            Status = $"클립보드에 {ActiveColumn.Label} 값이 없습니다.";
            return;
        }
        // BeginHistory and CommitHistory bracket both loops, so every pasted value lands in one
        // Paste edit. Its count is the number of cues actually changed.
        BeginHistory();
        var changed = 0;
        if (SelectedCount is 0)
        {
            // With no selection, values pair with Order one by one, and Zip stops at the shorter
            // sequence.
            foreach (var (cue, value) in Order.Zip(values))
            {
                if (cue.IsLocked)
                {
                    continue;
                }
                SetCueProperty(cue, ActiveColumn, value);
                changed++;
            }
        }
        else
        {
            var selected = SelectedRowsInOrder();
            // Selected rows pair with values in row order. With 3 rows selected and 5 values, only
            // the first 3 values are used. A locked cue still consumes its value and is not
            // counted in changed.
            foreach (var (cue, value) in selected.Zip(values.Take(selected.Count)))
            {
                if (cue.IsLocked)
                {
                    continue;
                }
                SetCueProperty(cue, ActiveColumn, value);
                changed++;
            }
        }
        CommitHistory(SubtitleEdit.Paste, changed);
        Status = $"클립보드에서 {changed}개 값을 붙여넣었습니다.";
    }

    [RelayCommand]
    private void SelectCategory(string? name)
    {
        if (!CoreCommandCategory.TryParse(name, out var category))
        {
            return;
        }
        CommandCategory = category;
    }

    [RelayCommand]
    private void StepThreshold(string? direction)
    {
        // Threshold text that doesn't parse in the current culture stays as it is. The
        // constraint's description is shown instead when it is non-blank.
        if (!double.TryParse(ThresholdText, System.Globalization.CultureInfo.CurrentCulture, out var current))
        {
            var status = SubtitleTimingConstraints.Describe(DisplayConstraint.Threshold);
            if (!string.IsNullOrWhiteSpace(status))
            {
                Status = status;
            }
            return;
        }
        // Ascending adds 0.1 and any other direction subtracts it. Rounding to 6 places removes
        // float drift, so 0.1 + 0.2 gives 0.3 rather than 0.30000000000000004. The result is
        // clamped at 0, so 0.05 stepped down becomes 0.
        var next = Math.Max(0, Math.Round(current + (direction == nameof(SortDirection.Ascending) ? 0.1 : -0.1), 6));
        // A stepped value outside the threshold range is dropped, and the text keeps its old
        // value.
        if (DisplayConstraint.Threshold.Contains(next))
        {
            ThresholdText = next.ToString();
        }
    }

    [RelayCommand]
    private void ResplitRow(CueRowViewModel? row)
    {
        if (row?.Source is null)
        {
            return;
        }
        // The row is made the sole selection before Resplit, which is called without naming a cue.
        SelectOnly(row.Source);
        Apply(workspace.Resplit());
    }
}
