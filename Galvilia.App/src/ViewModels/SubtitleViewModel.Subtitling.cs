/*
 * Exports cues as SRT or plain text, manages the notice banner, and lists every command whose
 * enabled state must be re-evaluated. Export parses an "ext|mode" parameter, renders the content
 * before asking for a location, and writes through SubtitleFileWriter, which may pick a different
 * free name. The path it returns feeds both the notice and LastExportedPath, which RevealExported
 * then uses. SetNotice and ClearNotice update the stored LocText pair, the shown strings,
 * ShowOpenQueue and HasNoticeDetail together. RefreshCommands has to run after changes to cues,
 * video, selection or translation state, or buttons keep their old enabled state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.App.Services;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using SubtitleCue = Galvilia.Core.Subtitles.SubtitleCue;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel
{
    // The text of the cue active at the given time, or null when there are no cues.
    public string? OverlayTextAt(double seconds) => HasCues ? doc.ActiveCueText(seconds, DisplayMode) : null;

    /// <param name="param"><c>"{ext}|{mode}"</c>.</param>
    [RelayCommand(CanExecute = nameof(HasCues))]
    private void Export(string param)
    {
        // A null parameter becomes "". A value without exactly one '|', such as "srt" or "a|b|c",
        // returns silently. The mode half must parse as a SubtitleExportMode name or number; the
        // generic TryParse used here is case-sensitive.
        var parts = (param ?? "").Split('|');
        if (parts.Length != 2 || !Enum.TryParse<SubtitleExportMode>(parts[1], out var mode))
            return;
        var ext = parts[0];
        // Any extension other than "srt", for example "txt", goes through ExportText.
        var content = ext == "srt" ? doc.ExportSrt(mode) : doc.ExportText(mode);

        var dialog = new SaveFileDialog
        {
            Title = Loc.L("选择字幕文件的保存位置"),
            FileName = SubtitleExportNaming.DefaultFileName(VideoPath ?? "subtitles", mode, ext),
            Filter = ext == "srt" ? Loc.L("SRT 字幕|*.srt") : Loc.L("文本文件|*.txt"),
            DefaultExt = "." + ext,
            AddExtension = true,
            OverwritePrompt = false, // we pick a free name ourselves (SubtitleFileWriter), never overwrite
        };
        // This starts in the video's folder only when that folder exists, the same rule as the
        // statistics export.
        if (VideoPath is { } videoFile && Path.GetDirectoryName(videoFile) is { Length: > 0 } dir && Directory.Exists(dir))
            dialog.InitialDirectory = dir;
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Write returns the path actually written. The case-insensitive comparison below
            // treats a differing path as a rename made to avoid overwriting an existing file.
            var path = SubtitleFileWriter.Write(dialog.FileName, content);
            var renamed = !string.Equals(path, dialog.FileName, StringComparison.OrdinalIgnoreCase);
            AppLog.Write("subtitles", $"exported {mode} {ext} -> {path}{(renamed ? " (renamed, not overwriting)" : "")}");
            SetNotice(NoticeKind.Info, LocText.Lf("已导出：{0}", Path.GetFileName(path))
                + (renamed ? LocText.L("（同名文件已存在，未覆盖，改名保存）") : LocText.Fixed("")) + LocText.Lf(" · {0} 条", doc.Cues.Count));
            LastExportedPath = path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become an error notice. The notice detail carries the
            // message and the chosen path.
            AppLog.Write("subtitles", $"export failed {dialog.FileName}: {exception}");
            SetNotice(NoticeKind.Error, LocText.L("导出失败：写不进这个位置，请换一个文件夹。"), LocText.Fixed(exception.Message + "\n" + dialog.FileName));
        }
    }

    [RelayCommand]
    private void RevealExported()
    {
        // Explorer opens only when the file still exists. The /select switch opens its folder with
        // the file highlighted.
        if (LastExportedPath is { } path && File.Exists(path))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    private void SetNotice(NoticeKind kind, LocText text, LocText? detail = null)
    {
        // The LocText pair is kept next to the rendered strings, which the next two lines produce
        // through explicit string casts.
        noticeTexts = (text, detail);
        NoticeKind = kind;
        NoticeText = (string?)text;
        NoticeDetail = (string?)detail;
        // Showing any notice hides the open queue.
        ShowOpenQueue = false;
        // HasNoticeDetail is derived from NoticeDetail, so its change is raised by hand.
        OnPropertyChanged(nameof(HasNoticeDetail));
    }

    [RelayCommand]
    private void ClearNotice()
    {
        noticeTexts = null;
        NoticeText = null;
        NoticeDetail = null;
        // Clearing the notice also forgets the last export, so RevealExported does nothing
        // afterwards.
        LastExportedPath = null;
        ShowOpenQueue = false;
        OnPropertyChanged(nameof(HasNoticeDetail));
    }

    private void RefreshCommands()
    {
        // Each command listed here has its CanExecute re-queried. A command whose condition
        // changes but is not listed keeps its old enabled state until something else notifies it.
        ImportSrtCommand.NotifyCanExecuteChanged();
        GenerateSubtitlesCommand.NotifyCanExecuteChanged();
        ClearSubtitlesCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        CopySelectedCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        LocateFromPlayerCommand.NotifyCanExecuteChanged();
        JumpToSelectedCommand.NotifyCanExecuteChanged();
        PausePlayerCommand.NotifyCanExecuteChanged();
        PlayPlayerCommand.NotifyCanExecuteChanged();
        SeekByCommand.NotifyCanExecuteChanged();
        ToggleDetachedCommand.NotifyCanExecuteChanged();
        ToggleFullScreenCommand.NotifyCanExecuteChanged();

        ResplitAllCommand.NotifyCanExecuteChanged();
        MergeAdjacentCommand.NotifyCanExecuteChanged();
        MergeSelectedCommand.NotifyCanExecuteChanged();
        SplitSelectedCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        SwapOriginalAndTranslatedCommand.NotifyCanExecuteChanged();
        FindReplaceCommand.NotifyCanExecuteChanged();
        ShiftTimeCommand.NotifyCanExecuteChanged();
        FpsConvertCommand.NotifyCanExecuteChanged();
        RemoveOverlapsCommand.NotifyCanExecuteChanged();
        EnforceMinimumGapCommand.NotifyCanExecuteChanged();
        QualityCheckCommand.NotifyCanExecuteChanged();
        ExportStatsCsvCommand.NotifyCanExecuteChanged();
        BurnVideoCommand.NotifyCanExecuteChanged();
        TranslateAllCommand.NotifyCanExecuteChanged();
        TranslateSelectedCommand.NotifyCanExecuteChanged();

        // These labels embed the selection count and the HasCues state, so they are raised
        // alongside the commands.
        OnPropertyChanged(nameof(TranslateSelectedLabel));
        OnPropertyChanged(nameof(TranslateSelectedToolTip));

        // These properties are derived from the selection and change together with it.
        OnPropertyChanged(nameof(ShowEditor));
        OnPropertyChanged(nameof(EditorPlaceholder));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(HasSelection));
    }
}
