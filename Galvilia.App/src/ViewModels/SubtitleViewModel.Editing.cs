/*
 * Handles the editing side of the subtitle view: column resizing, layout density, video and SRT
 * import, recognition, sorting, clipboard, split and merge, find/replace and time shifting. The
 * view binds to these commands and methods, and each one mostly forwards to the shared subtitle
 * document `doc` and then reports the outcome through `SetNotice`. Column, density and
 * command-strip preferences go through `uiStore`, and any store error after a write is logged
 * rather than shown. Many commands are gated on `IsActiveTab`, `HasCues`, `HasVideo` or the
 * selection count, so they stay disabled until those conditions hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels
{
    public partial class SubtitleViewModel : LocalizedObservable
    {
        // -- Column widths --

        /// <summary>UI only receives explicit width updates; Core owns normalization and bounds.</summary>
        public void ResizeColumn(ColumnResizeKind kind, double start, double startOther, double delta)
        {
            // Only the dragged column and, for the char-count edge, its neighbour are changed. All
            // other widths come from the stored preferences, not from the compressed widths on
            // screen.
            SubtitleColumnWidths w = uiStore.ColumnWidths;
            switch (kind)
            {
                case ColumnResizeKind.TimeRight:
                    // Dragging the time column's right edge widens it by the drag distance, e.g.
                    // 120 + 15 gives 135 before clamping.
                    w = w with { Time = SubtitleColumnWidths.ClampTime(start + delta) };
                    break;
                case ColumnResizeKind.ContentRight:
                    // The content column takes up the slack, so dragging its right edge rightwards
                    // narrows the char-count column: 70 with a delta of 20 becomes 50.
                    w = w with { CharCount = SubtitleColumnWidths.ClampMeta(start - delta) };
                    break;
                case ColumnResizeKind.CharCountRight:
                {
                    // The char-count column grows by the amount the rate column can give up, so
                    // their combined width is kept. With start 60, startOther 80 and delta 30,
                    // where 90 and 50 lie inside the meta bounds, appliedChars is 30, the rate
                    // column becomes 50 and char count becomes 140 − 50 = 90.
                    double appliedChars = SubtitleColumnWidths.ClampMeta(start + delta) - start;
                    double appliedRate = SubtitleColumnWidths.ClampMeta(startOther - appliedChars);
                    w = w with { CharCount = SubtitleColumnWidths.ClampMeta(start + startOther - appliedRate) };
                    w = w with { CharsPerSecond = appliedRate };
                    break;
                }
                case ColumnResizeKind.ActionLeft:
                    // The action column sits on the right, so moving its left edge rightwards
                    // (positive delta) makes it narrower.
                    w = w with { Action = SubtitleColumnWidths.ClampAction(start - delta) };
                    break;
            }
            // The uncompressed widths are persisted as the preference. Only the copy squeezed to
            // `availableListWidth` is applied to the columns, so a narrow window never shrinks the
            // saved widths.
            uiStore.SetColumnWidths(w);
            if (uiStore.LastError is { } error) AppLog.Write("settings", $"{AppPaths.SubtitleUiFile}: {error}");
            Columns.Apply(uiStore.ColumnWidths.Compressed(availableListWidth));
        }

        /// <summary>拖拽提交前的目标宽度，避免把临时压缩后的读数写进偏好。</summary>
        public SubtitleColumnWidths PreferredWidths => uiStore.ColumnWidths;

        // -- Layout density --
        public SubtitleLayoutDensity Density => uiStore.Density;

        [RelayCommand]
        private void ToggleDensity()
        {
            // The density flips between its two values and is persisted. Metrics and row padding
            // are then recomputed from the stored value, so the UI follows whatever the store
            // kept.
            uiStore.SetDensity(SubtitleLayoutDensities.Other(uiStore.Density));
            if (uiStore.LastError != null) AppLog.Write("settings", AppPaths.SubtitleUiFile + ": " + uiStore.LastError);
            Metrics = SubtitleLayoutDensities.Metrics(uiStore.Density);
            RowPadding = new System.Windows.Thickness(Metrics.RowHorizontalPadding, Metrics.RowVerticalPadding,
                Metrics.RowHorizontalPadding, Metrics.RowVerticalPadding);
            // `DensityToolTip` is derived from the density and has no setter of its own, so its
            // change is raised by hand.
            OnPropertyChanged(nameof(DensityToolTip));
        }

        // -- Timeline fixes --

        [RelayCommand(CanExecute = nameof(HasCues))]
        private void RemoveOverlaps() => ReportTimelineFix(doc.RemoveOverlaps());

        /// <summary>
        /// Both timeline fixes hand the document's result to `ReportTimelineFix`, which builds the
        /// notice.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasCues))]
        private void EnforceMinimumGap() => ReportTimelineFix(doc.EnforceMinimumGap());

        // -- 导入 / 清空 / 排序 --
        [RelayCommand]
        private async Task ImportVideo()
        {
            // Only one file can be picked; loading, confirmation and probing all happen in
            // `LoadVideoAsync`.
            var dlg = new OpenFileDialog { Title = Loc.L("选择要编辑字幕的视频文件"), Filter = MediaFilter, Multiselect = false };
            if (dlg.ShowDialog() == true) await LoadVideoAsync(dlg.FileName);
        }

        /// <summary>拖放可以是视频，也可以是 SRT 字幕。</summary>
        public async Task ImportDroppedAsync(IEnumerable<string> files)
        {
            // Only the first path that exists on disk is used; any other dropped files are
            // ignored.
            var media = files.FirstOrDefault(File.Exists);
            if (media == null) return;
            if (string.Equals(Path.GetExtension(media), ".srt", StringComparison.OrdinalIgnoreCase))
            {
                // An SRT needs a loaded video to attach to, so dropping one first only shows a
                // hint. Any file that isn't `.srt` is treated as a video.
                if (!HasVideo)
                {
                    SetNotice(NoticeKind.Info, LocText.L("请先导入视频，再导入字幕。"));
                    return;
                }
                ImportSrtFile(media);
                return;
            }
            await LoadVideoAsync(media);
        }

        /// <summary>
        /// Raised at the very start of every video load, before ffmpeg is located or any
        /// confirmation is shown.
        /// </summary>
        public System.Action FilesArriving { get; set; }

        public async Task LoadVideoAsync(string path)
        {
            FilesArriving?.Invoke();
            // The ffmpeg location is looked up once and cached in `paths`. A failed lookup leaves
            // it null, so the next load tries again.
            paths ??= FfmpegPaths.Locate(System.AppContext.BaseDirectory);
            if (paths == null)
            {
                SetNotice(NoticeKind.Error, LocText.L("程序文件不完整，请重新安装 Galvilia。"), LocText.Fixed("ffmpeg not found: " + System.AppContext.BaseDirectory));
                return;
            }
            // Reloading the same file (compared case-insensitively) keeps the current cues and
            // asks for no confirmation.
            bool sameVideo = string.Equals(path, VideoPath, StringComparison.OrdinalIgnoreCase);
            if (HasCues && !sameVideo)
            {
                bool ok = ThemedDialog.Confirm(Loc.L("换成另一个视频会清掉当前这份字幕（不会动磁盘上的 SRT 文件）。\n没导出的修改会丢失。仍要换视频吗？"),
                    Loc.L("换视频会清掉当前字幕"));
                if (!ok) return;
            }
            // The old video info is dropped and `IsProbingVideo` is set before the await. This
            // keeps `CanGenerateSubtitles` false while the probe runs.
            ClearNotice();
            VideoPath = path;
            Video = null;
            IsProbingVideo = true;
            // Cues of a different video are cleared before the await, so a failed or cancelled
            // probe still leaves the document empty.
            if (HasCues && !sameVideo) doc.Clear();
            try
            {
                Video = await MediaProbe.ProbeAsync(paths, path);
                AppLog.Write("subtitles", $"video {path}: {Video.Width}x{Video.Height} {Video.DurationSeconds:0.###}s");
            }
            catch (MediaProbeException ex)
            {
                AppLog.Write("subtitles", $"probe failed {path}: {ex.Message} :: {ex.Detail}");
                // A failed probe clears `VideoPath`, so `HasVideo` no longer reports a video. A
                // cancelled probe leaves the path set with `Video` still null.
                VideoPath = null;
                SetNotice(NoticeKind.Error, LocText.L("无法导入这个视频：") + ex.Reason, LocText.Fixed(ex.Detail + "\n" + path));
            }
            catch (System.OperationCanceledException) { }
            finally
            {
                // The probing flag is reset on success, failure and cancellation alike.
                IsProbingVideo = false;
            }
        }

        [RelayCommand(CanExecute = nameof(HasVideo))]
        private void ImportSrt()
        {
            var dlg = new OpenFileDialog { Title = Loc.L("选择 SRT 字幕文件"), Filter = SrtFilter, Multiselect = false };
            // The file dialog opens in the video's folder, where a matching SRT is most likely to
            // be found.
            if (VideoPath is { } path && Path.GetDirectoryName(path) is { } dir) dlg.InitialDirectory = dir;
            if (dlg.ShowDialog() == true) ImportSrtFile(dlg.FileName);
        }

        public void ImportSrtFile(string path)
        {
            try
            {
                (string text, string detected) = SubtitleTextFile.ReadAllText(path);
                doc.ImportSrt(text, Path.GetFileName(path));
                // The filter is reset before the success notice, so the imported count is checked
                // against every row and not a filtered subset.
                Filter = CueFilter.All;   // 导入就是要核对全量，别让上一次的筛选骗成功
                AppLog.Write("subtitles", $"imported {path}: {doc.Cues.Count} cues, {detected}");
                SetNotice(NoticeKind.Info, LocText.Lf("已导入 {0} · {1} 条", Path.GetFileName(path), doc.Cues.Count));
            }
            catch (SrtParseException ex)
            {
                AppLog.Write("subtitles", $"import failed {path}: {ex.Message} :: {ex.Detail}");
                SetNotice(NoticeKind.Error, LocText.L("导入失败：") + ex.Reason, LocText.Fixed(ex.Detail + "\n" + path));
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                AppLog.Write("subtitles", $"import failed {path}: {ex}");
                SetNotice(NoticeKind.Error, LocText.L("导入失败：读不了这个文件。请确认文件存在且没有被其它程序占用。"), LocText.Fixed(ex.Message + "\n" + path));
            }
        }

        private bool CanGenerateSubtitles => HasVideo && !IsProbingVideo;

        [RelayCommand(CanExecute = nameof(CanGenerateSubtitles))]
        private void GenerateSubtitles()
        {
            if (VideoPath is not { } video) return;
            // Same lazy ffmpeg lookup as in `LoadVideoAsync`, since generation can be the first
            // thing that needs ffmpeg.
            paths ??= FfmpegPaths.Locate(System.AppContext.BaseDirectory);
            if (paths == null)
            {
                SetNotice(NoticeKind.Error, LocText.L("程序文件不完整，请重新安装 Galvilia。"), LocText.Fixed("ffmpeg not found: " + System.AppContext.BaseDirectory));
                return;
            }
            // The backend setting chooses which recognition window opens. Both get the video,
            // ffmpeg paths, whether cues already exist and the owner window.
            if (LocalAIBackend.UsesBreezeWhisper)
            {
                var dialog = new BreezeWhisperWindow(video, paths, HasCues, OwnerWindow);
                // The handler discards the returned task. `ApplyGeneratedAsync` completes
                // synchronously, so nothing is left running.
                dialog.Generated += (cues, warning) => _ = ApplyGeneratedAsync(cues, warning);
                dialog.ShowDialog();
            }
            else
            {
                var dialog = new LocalTranscribeWindow(video, paths, HasCues, OwnerWindow);
                dialog.Generated += (cues, warning) => _ = ApplyGeneratedAsync(cues, warning);
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Replaces the transcript with recognized cues (not undoable, see
        /// <see cref="SubtitleDocument.ImportRecognized"/>), named after the video, and shows the
        /// recognizer's summary.
        /// </summary>
        private Task ApplyGeneratedAsync(IReadOnlyList<SrtCue> cues, LocText summary)
        {
            // If the video was unloaded before recognition finished, the cues are dropped.
            if (VideoPath is not { } video) return Task.CompletedTask;
            // The transcript's name is the video's name with an SRT extension, e.g. `clip.mp4`
            // becomes `clip.srt`.
            doc.ImportRecognized(cues, Path.GetFileNameWithoutExtension(video) + ".srt");
            // The new transcript is checked in full, so a filter left over from before is cleared.
            Filter = CueFilter.All;
            AppLog.Write("subtitles", $"recognized {video}: {cues.Count} cues, segmentation {RecognitionSegmentations.Key(RecognitionSegmentations.Current)}");
            SetNotice(NoticeKind.Info, LocText.L("字幕已生成 · ") + summary, null);
            return Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(HasCues))]
        private void ClearSubtitles()
        {
            // The confirmation text warns that clearing can't be undone; cancelling leaves the
            // document untouched.
            if (!ThemedDialog.Confirm(Loc.L("清掉当前这份字幕？不会动磁盘上的 SRT 文件，但没导出的修改会丢失，而且清空后不能撤销。"),
                    Loc.L("清空字幕")))
                return;
            doc.Clear();
            ClearNotice();
        }

        [RelayCommand] private void ToggleTimeSort() => doc.ToggleTimeSort();
        /// <summary>
        /// The parameter is "Column", or "Column|Basis|direction". An unknown column name makes the
        /// command do nothing.
        /// </summary>
        [RelayCommand] private void SortCount(string param)   // "Content|Source|asc"
        {
            var p = (param ?? "").Split('|');
            if (p.Length < 1 || !System.Enum.TryParse(p[0], out CueSortColumn col)) return;
            // With all three parts, the basis is Translated only on an exact name match, and any
            // direction other than "desc" sorts ascending.
            if (p.Length >= 3)
            {
                CueTextBasis basis = p[1] == nameof(CueTextBasis.Translated) ? CueTextBasis.Translated : CueTextBasis.Source;
                doc.SetCountSort(col, basis, p[2] != "desc");
            }
            else doc.SetCountSort(col, doc.CharCountBasis, doc.SortColumn != col || !doc.SortAscending);
        }

        // -- 标记 --
        [RelayCommand] private void ToggleMark(CueRowViewModel row) { if (row != null) doc.ToggleMark(row.Id); }

        // -- 撤销/编辑 --
        private bool CanUndo() => IsActiveTab && doc.CanUndo;
        /// <summary>
        /// Each edit predicate also requires `IsActiveTab`, so these commands don't act while
        /// another tab is shown.
        /// </summary>
        private bool CanRedo() => IsActiveTab && doc.CanRedo;
        private bool CanCopy() => IsActiveTab && doc.SelectionCount > 0;
        private bool CanPaste() => IsActiveTab && HasCues;
        private bool CanSelectAll() => IsActiveTab && HasCues;
        private bool CanLocate() => IsActiveTab && HasCues && HasVideo;
        private bool CanJump() => IsActiveTab && doc.SelectionCount == 1 && HasVideo;

        [RelayCommand(CanExecute = nameof(CanUndo))] private void Undo() => doc.Undo();
        [RelayCommand(CanExecute = nameof(CanRedo))] private void Redo() => doc.Redo();
        [RelayCommand(CanExecute = nameof(CanSelectAll))] private void SelectAll() => doc.SelectAll();

        [RelayCommand(CanExecute = nameof(CanCopy))]
        private void CopySelected()
        {
            // A null result means there was nothing to copy, and no notice is shown.
            string text = doc.SelectedCuesAsSrt();
            if (text == null) return;
            // The clipboard can be held by another process; a failure becomes a notice instead of
            // an exception.
            try { System.Windows.Clipboard.SetText(text); }   // 剪贴板可能被别的程序占着
            catch (System.Exception ex)
            {
                SetNotice(NoticeKind.Error, LocText.L("复制失败：剪贴板暂时不可用，请稍后再试。"), LocText.Fixed(ex.Message));
                return;
            }
            SetNotice(NoticeKind.Info, LocText.Lf("已把 {0} 条复制成 SRT 文本", doc.SelectionCount));
        }

        [RelayCommand(CanExecute = nameof(CanPaste))]
        private void Paste()
        {
            string text; System.Collections.Generic.IReadOnlyList<SrtCue> parsed;
            // A clipboard with no text is treated as empty text, which is then handed to the
            // parser.
            try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
            catch (System.Exception ex)
            {
                SetNotice(NoticeKind.Error, LocText.L("粘贴失败：剪贴板暂时不可用，请稍后再试。"), LocText.Fixed(ex.Message));
                return;
            }
            try { parsed = SrtParser.Parse(text); }
            catch (SrtParseException) { SetNotice(NoticeKind.Info, LocText.L("剪贴板里不是 SRT 字幕，没有粘贴。")); return; }
            // The parsed cues are inserted after the last selected row in document order, and
            // their times continue from that row's end.
            System.Guid? anchor = doc.LastSelectedInOrder();
            doc.InsertCues(parsed, anchor);
            SetNotice(NoticeKind.Info, LocText.Lf("已粘贴 {0} 条到选中行下方，时间从选中行结束处接上。", parsed.Count));
            // `Guid.Empty` means no selection, in which case nothing is scrolled into view.
            System.Guid first = doc.SelectedIds.FirstOrDefault();
            if (first != System.Guid.Empty) RevealRequested?.Invoke(first);
        }

        // -- 指令栏分类折叠收起 --
        [RelayCommand] private void SelectCategory(string key)
        {
            if (SubtitleCommandCategories.Parse(key) is not { } next) return;
            // Clicking the open category toggles the strip between collapsed and expanded. Picking
            // another category switches to it and always expands the strip.
            if (next == CommandCategory) CommandStripCollapsed = !CommandStripCollapsed;
            else { CommandCategory = next; CommandStripCollapsed = false; }
            uiStore.SetCommandState(CommandCategory, CommandStripCollapsed);
            if (uiStore.LastError is { } error) AppLog.Write("settings", AppPaths.SubtitleUiFile + ": " + error);
        }

        /// <summary>
        /// The tab-open flags and tooltips are computed from the command state, so their change
        /// notifications have to be raised explicitly.
        /// </summary>
        private void NotifyCommandBar()
        {
            OnPropertyChanged(nameof(IsEditTabOpen)); OnPropertyChanged(nameof(IsTimelineTabOpen)); OnPropertyChanged(nameof(IsStyleTabOpen)); OnPropertyChanged(nameof(IsTranslateTabOpen));
            OnPropertyChanged(nameof(TranslateTabToolTip)); OnPropertyChanged(nameof(EditTabToolTip)); OnPropertyChanged(nameof(TimelineTabToolTip)); OnPropertyChanged(nameof(StyleTabToolTip));
        }

        // -- 再分句 --

        /// <summary>输入框手动确认时解析，再回写当前阈值。</summary>
        public void CommitThreshold()
        {
            // Text that doesn't parse leaves the threshold unchanged. The box is then rewritten
            // from the document's value, so invalid input such as "abc" reverts to the current
            // number.
            if (int.TryParse(ThresholdText.Trim(), out int v)) doc.ResplitTargetMaxChars = v;
            ThresholdText = doc.ResplitTargetMaxChars.ToString();
        }

        [RelayCommand] private void StepThreshold(string delta)
        {
            // The parameter is a signed step such as "1" or "-1"; text that doesn't parse is
            // ignored.
            if (int.TryParse(delta, out int d)) doc.ResplitTargetMaxChars += d;
        }

        /// <summary>
        /// The active window is preferred so that dialogs open over a tool window the user is
        /// working in. The main window is the fallback, and the result can still be null.
        /// </summary>
        private System.Windows.Window OwnerWindow =>
            System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;

        /// <summary>
        /// No dialog is shown when no translations are at stake; in that case the method simply
        /// returns true.
        /// </summary>
        private bool ConfirmClearTranslations(bool needed) =>
            !needed || ThemedDialog.Confirm(Loc.L("受影响条目的译文会被清空，需要重新翻译，其它条目不变。\n\n继续吗？"),
                Loc.L("会清空已翻译的内容"));

        [RelayCommand]
        private void ResplitRow(CueRowViewModel row)
        {
            // A stale row whose cue is gone, or a declined confirmation, ends the command
            // silently.
            if (row == null || doc.Find(row.Id) is not SubtitleCue cue || !ConfirmClearTranslations(cue.HasTranslation)) return;
            // A false result means no split point was found, so the notice points to manual
            // splitting instead.
            if (!doc.ResplitCue(cue.Id))
            {
                SetNotice(NoticeKind.Info, LocText.L("这一条找不到合适的切分位置，可以用「拆分」手动切。"));
                return;
            }
            SetNotice(NoticeKind.Info, LocText.L("已把这一条再分句。改错了按 Ctrl+Z 撤销。"));
        }

        [RelayCommand(CanExecute = nameof(HasCues))]
        private void ResplitAll()
        {
            // A confirmation is asked only if some translated cue would actually be resplit.
            if (!ConfirmClearTranslations(doc.Cues.Any(c => c.HasTranslation && doc.NeedsResplit(c)))) return;
            var result = doc.ResplitAllLongCues();
            SetNotice(NoticeKind.Info,
                result.Changed == 0 ? LocText.Lf("没有字符数 ≥ {0} 的字幕，什么都没改。", doc.ResplitTargetMaxChars)
                : LocText.Lf("已再分句 {0} 条", result.Changed)
                    + (result.ClearedTranslations > 0 ? LocText.Lf("，清空了 {0} 条译文", result.ClearedTranslations) : LocText.Fixed(""))
                    + LocText.L("。改错了按 Ctrl+Z 撤销。"));
        }

        // -- 合句 --

        [RelayCommand(CanExecute = nameof(HasCues))]
        private void MergeAdjacent()
        {
            if (!ConfirmClearTranslations(doc.HasAnyTranslatedCue)) return;
            // `Changed` counts cues removed by merging, and `ClearedTranslations` counts
            // translations lost.
            var result = doc.MergeAdjacentShortCues();
            SetNotice(NoticeKind.Info,
                result.Changed == 0 ? LocText.L("没有可以合并的相邻片段。")
                : LocText.Lf("已合句，减少 {0} 条", result.Changed)
                    + (result.ClearedTranslations > 0 ? LocText.Lf("，清空了 {0} 条译文", result.ClearedTranslations) : LocText.Fixed(""))
                    + LocText.L("。改错了按 Ctrl+Z 撤销。"));
        }

        [RelayCommand(CanExecute = nameof(CanMergeSelected))]
        private void MergeSelected()
        {
            // The count is read before merging, because the merge changes the selection.
            int count = doc.SelectionCount;
            if (!doc.MergeCues(doc.SelectedIds.ToList())) return;
            SetNotice(NoticeKind.Info, LocText.Lf("已把 {0} 条合并成一条。改错了按 Ctrl+Z 撤销。", count));
        }

        [RelayCommand]
        private void MergeWithNext(CueRowViewModel row)
        {
            // Nothing is reported when the merge fails.
            if (row == null || !doc.MergeWithNext(row.Id)) return;
            SetNotice(NoticeKind.Info, LocText.L("已与下一条合并。改错了按 Ctrl+Z 撤销。"));
        }

        // -- 手动分句 --
        private bool CanMergeSelected() => IsActiveTab && doc.SelectionCount >= 2;
        /// <summary>
        /// Merging needs at least two selected rows, splitting exactly one, and deleting or
        /// swapping at least one.
        /// </summary>
        private bool CanSplitSelected() => IsActiveTab && doc.SelectionCount == 1;
        private bool CanDeleteSelected() => IsActiveTab && doc.SelectionCount > 0;
        private bool CanSwap() => IsActiveTab && doc.SelectionCount > 0;
        private bool CanFind() => IsActiveTab && HasCues;

        [RelayCommand(CanExecute = nameof(CanSplitSelected))]
        private void SplitSelected()
        {
            if (SingleSelectedCue() is { } cue) OpenSplit(cue);
        }

        [RelayCommand]
        private void SplitRow(CueRowViewModel row)
        {
            if (row == null) return;
            if (doc.Find(row.Id) is SubtitleCue cue) OpenSplit(cue);
        }

        private void OpenSplit(SubtitleCue cue)
        {
            var dlg = new ManualSplitWindow(cue, OwnerWindow);
            // Closing the split window without confirming discards the split; the cue stays as it
            // was.
            if (dlg.ShowDialog() != true) return;   // 不分句就关一律放弃
            // The notice reports the number of lines chosen in the dialog, and appears only if the
            // document accepted the split.
            if (doc.SplitCue(cue.Id, dlg.Lines, dlg.TranslatedLines))
                SetNotice(NoticeKind.Info, LocText.Lf("已拆成 {0} 条。改错了按 Ctrl+Z 撤销。", dlg.Lines.Count));
        }

        [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
        private void DeleteSelected()
        {
            int removed = doc.DeleteSelected();
            if (removed > 0) SetNotice(NoticeKind.Info, LocText.Lf("已删除 {0} 条。改错了按 Ctrl+Z 撤销。", removed));
        }

        [RelayCommand]
        private void DeleteRow(CueRowViewModel row)
        {
            // A row whose cue no longer exists removes nothing, so no notice is shown.
            if (row != null && doc.DeleteCues(new[] { row.Id }) > 0)
                SetNotice(NoticeKind.Info, LocText.L("已删除这一行。改错了按 Ctrl+Z 撤销。"));
        }

        [RelayCommand(CanExecute = nameof(CanSwap))]
        private void SwapOriginalAndTranslated()
        {
            // The count is captured before the swap, because the notice reports how many rows were
            // selected.
            int count = doc.SelectionCount;
            if (doc.SwapOriginalAndTranslated())
                SetNotice(NoticeKind.Info, LocText.Lf("已对调 {0} 条的原文和译文。改错了按 Ctrl+Z 撤销。", count));
        }

        [RelayCommand]
        private void ClearSelection() => doc.ClearSelection();

        // -- 查找替换 --
        [RelayCommand(CanExecute = nameof(CanFind))]
        private void FindReplace()
        {
            // The find window needs an owner; with no window available, nothing opens.
            if (OwnerWindow is { } owner) FindReplaceWindow.ShowOrActivate(this, owner);
        }

        /// <summary>命中行就在列表里选中，让「替换」接着作用在它上面、窗口继续开着。
        /// 行被筛选掉时会把筛选拨回「全部」，否则选中的行根本看不见，用户会以为没跳过去。</summary>
        public void RevealMatch(FindReplaceMatch match)
        {
            // A match whose cue has been deleted since the search is ignored.
            if (doc.Find(match.CueId) == null) return;
            if (!doc.DisplayCues.Any(c => c.Id == match.CueId)) Filter = CueFilter.All;
            // The match replaces the whole selection, so that a following Replace acts on that row
            // alone.
            doc.SelectCue(match.CueId, extendingSelection: false, togglingSelection: false);
            RevealRequested?.Invoke(match.CueId);
        }

        public bool ReplaceMatch(FindReplaceMatch match, string query, string replacement, bool caseSensitive, bool wholeWord)
            => doc.ReplaceMatch(match, query, replacement, caseSensitive, wholeWord);

        public int ReplaceAll(string query, string replacement, FindReplaceScope scope, bool caseSensitive, bool wholeWord)
        {
            // The count is returned for the find window; the notice is shown only when something
            // was replaced.
            int n = doc.ReplaceAll(query, replacement, scope, caseSensitive, wholeWord);
            if (n > 0) SetNotice(NoticeKind.Info, LocText.Lf("已替换 {0} 处。改错了按 Ctrl+Z 撤销。", n));
            return n;
        }

        // -- 整条时间平移 --
        [RelayCommand(CanExecute = nameof(HasCues))]
        private void ShiftTime() => new ShiftTimeWindow(this, OwnerWindow).ShowDialog();

        [RelayCommand(CanExecute = nameof(HasCues))]
        private void FpsConvert() => new FpsConvertWindow(this, OwnerWindow).ShowDialog();

        public int ShiftTimes(TimeShiftTarget target, double offset)
        {
            int n = doc.ShiftTimes(target, offset);
            // The sign is shown separately and the magnitude is formatted, e.g. −1.5 s is shown as
            // "−" plus the formatted 1.5. The text also notes that the shift is shortened when a
            // cue would go below zero.
            if (n > 0) SetNotice(NoticeKind.Info, LocText.Lf("已平移 {0} 行的时间（{1}{2}，顶到 0 秒时整段少移）。改错了按 Ctrl+Z 撤销。",
                n, offset >= 0 ? "+" : "−", CueTime.Format(System.Math.Abs(offset))));
            return n;
        }

        public int ShiftTimesToNewStart(TimeShiftTarget target, double newStart)
        {
            // Moves the earliest targeted cue to `newStart` and shifts the rest with it; the
            // notice echoes that new start.
            int n = doc.ShiftTimesToNewStart(target, newStart);
            if (n > 0) SetNotice(NoticeKind.Info, LocText.Lf("已平移 {0} 行的时间，最早一行现在从 {1} 开始。改错了按 Ctrl+Z 撤销。",
                n, CueTime.Format(newStart)));
            return n;
        }

        public int ScaleTimes(double factor)
        {
            // The factor comes from the FPS conversion window and applies to every cue's times.
            int n = doc.ScaleTimes(factor);
            if (n > 0) SetNotice(NoticeKind.Info, LocText.Lf("已按新帧率调整全部 {0} 行的时间。改错了按 Ctrl+Z 撤销。", n));
            return n;
        }
    }
}
