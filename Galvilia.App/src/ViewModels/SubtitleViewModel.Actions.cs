/*
 * Provides the workspace commands that act on the loaded cues and the video player: a
 * quality-check dialog, a CSV statistics export, and playhead navigation. The export writes
 * through SubtitleFileWriter, which can return a different path from the one chosen. The result is
 * reported through SetNotice and stored in LastExportedPath so that RevealExported can find it.
 * The player commands never touch the player. They read the PlayheadTicks callback or raise events
 * such as SeekRequested, PauseRequested, PlayRequested, SeekByRequested and RevealRequested, so
 * they do nothing when no handler is attached. Their enabled state is re-evaluated by
 * RefreshCommands.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Globalization;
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

/// <summary>Edit, import/export, and timeline-playback operations of the subtitle workspace.</summary>
public partial class SubtitleViewModel
{
    [RelayCommand(CanExecute = nameof(HasCues))]
    private void QualityCheck() => new Views.QualityCheckWindow(this, OwnerWindow).ShowDialog();

    [RelayCommand(CanExecute = nameof(HasCues))]
    private void ExportStatsCsv()
    {
        // The row is built before the dialog opens. It is named after the video file when a video
        // is loaded and after the source file otherwise, and its duration is null when there is no
        // video.
        var row = SubtitleStatsCsv.SingleFileRow(HasVideo ? VideoFileName : SourceFileName, Video?.DurationSeconds, doc.Cues);
        var dialog = new SaveFileDialog
        {
            Title = Loc.L("选择字幕统计表的保存位置"),
            FileName = Path.GetFileNameWithoutExtension(VideoPath ?? "subtitles") + Loc.L("_字幕统计.csv"),
            Filter = Loc.L("CSV 表格|*.csv"),
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = false,
        };
        // The dialog starts in the video's folder only when that folder is non-empty and still
        // exists. Otherwise the dialog chooses its own starting folder.
        if (VideoPath is { } videoFile && Path.GetDirectoryName(videoFile) is { Length: > 0 } dir && Directory.Exists(dir))
            dialog.InitialDirectory = dir;
        // ShowDialog returns a bool?. Cancelling or closing the dialog gives false or null, and
        // the method ends without writing anything.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // WriteBytes returns the path it actually wrote. The case-insensitive comparison
            // detects a rename: if "a.csv" was chosen and the writer returned a different name,
            // renamed is true and the notice says so.
            var path = SubtitleFileWriter.WriteBytes(dialog.FileName, SubtitleStatsCsv.Bytes([row]));
            var renamed = !string.Equals(path, dialog.FileName, StringComparison.OrdinalIgnoreCase);
            AppLog.Write("subtitles", $"exported stats csv -> {path}{(renamed ? " (renamed, not overwriting)" : "")}");
            SetNotice(NoticeKind.Info, LocText.Lf("已导出统计表：{0}", Path.GetFileName(path))
                + (renamed ? LocText.L("（同名文件已存在，未覆盖，改名保存）") : LocText.Fixed("")) + LocText.Lf(" · {0} 条 · {1} 字符", row.CueCount, row.Characters));
            // Remembering the path is what lets RevealExported open the file's folder later.
            LastExportedPath = path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here. Any other exception propagates out of the
            // command.
            AppLog.Write("subtitles", $"stats export failed {dialog.FileName}: {exception}");
            SetNotice(NoticeKind.Error, LocText.L("导出失败：写不进这个位置，请换一个文件夹。"), LocText.Fixed(exception.Message + "\n" + dialog.FileName));
        }
    }

    [RelayCommand(CanExecute = nameof(CanLocate))]
    private void LocateFromPlayer()
    {
        // PlayheadTicks is a callback that may be unset or may return null. Both cases are treated
        // as the video not being loaded yet.
        if (PlayheadTicks?.Invoke() is not { } ticks)
        {
            SetNotice(NoticeKind.Info, LocText.L("视频还没加载好，请稍后再试。"));
            return;
        }

        var seconds = Playhead.ToSeconds(ticks);
        // A null id means no cue covers the playhead time. In that case the notice shows the
        // formatted time.
        if (doc.CueIdAt(seconds) is not { } id)
        {
            SetNotice(NoticeKind.Info, LocText.Lf("当前位置（{0}）没有字幕。", CueTime.Format(seconds)));
            return;
        }

        // The cue under the playhead may be filtered out of the list: clear the filter before selecting it.
        if (!doc.DisplayCues.Any(c => c.Id == id))
            Filter = CueFilter.All;

        // RevealRequested is raised after the selection change, so its handlers see the new
        // selection.
        doc.SelectCue(id, false, false);
        RevealRequested?.Invoke(id);
    }

    [RelayCommand(CanExecute = nameof(CanJump))]
    private void JumpToSelected()
    {
        // Nothing happens unless SingleSelectedCue yields a cue.
        if (SingleSelectedCue() is { } cue)
            SeekRequested?.Invoke(cue.Start);
    }

    [RelayCommand]
    private void SeekToCue(CueRowViewModel? row)
    {
        // A null row or a missing video is ignored silently.
        if (row is null || !HasVideo)
            return;
        if (doc.Find(row.Id) is { } cue)
            SeekRequested?.Invoke(cue.Start);
    }

    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void PausePlayer() => PauseRequested?.Invoke();

    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void PlayPlayer() => PlayRequested?.Invoke();

    // The parameter is parsed with InvariantCulture.
    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void SeekBy(string? seconds)
    {
        // A string that fails to parse, such as "2,5", raises no event at all. "-5" or "2.5"
        // become deltas of -5 and 2.5.
        if (double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var delta))
            SeekByRequested?.Invoke(delta);
    }

    [RelayCommand]
    private void ToggleOverlay() => IsOverlayVisible = !IsOverlayVisible;

    [RelayCommand(CanExecute = nameof(HasVideo))]
    private void ToggleDetached() => IsDetached = !IsDetached;
}
