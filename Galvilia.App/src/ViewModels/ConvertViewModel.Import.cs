using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Import;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Imaging = System.Windows.Media.Imaging;

namespace Galvilia.App.ViewModels;

public partial class ConvertViewModel : LocalizedObservable
{
    public async Task ImportAsync(IEnumerable<string> input)
    {
        if (paths == null) return;
        FilesArriving?.Invoke();

        // What came in, raw — the trail shows whether a weird drop produced a weird
        // list, or a fine list that then shrank somewhere downstream.
        var entries = input.ToList();
        AppLog.Write("import", $"import {entries.Count} path(s): {string.Join(" | ", entries)}");
        (var folders, var files) = MediaFolderScanner.Split(entries);
        // The previous outcome and failure list are cleared before any probe of this drop can
        // report.
        ClearResult();
        importFailures.Clear();

        var added = AddFiles(files);

        // Folders and files are the same job by different routes — one file is an import
        // of size one. So the work under way is counted in files, whichever way they came.
        importBatchSize = added.Count;

        if (added.Count > 0) SelectionRequested?.Invoke(SelectionAfterImport(added));

        // Files first, folders behind them: the window never sits empty while a folder is
        // being read, and dropping a folder among other things still keeps those files.
        if (folders.Count == 0) return;

        // A new drop supersedes one still walking a huge tree.
        scanCts?.Cancel();
        var cts = scanCts = new CancellationTokenSource();
        IsScanning = true;

        // IncludeSubfolders is read once here, so the whole scan and its log use the same value
        // even if the option changes meanwhile.
        var include = IncludeSubfolders;
        var found = new List<string>();
        var unreadable = new List<string>();
        try
        {
            await Task.Run(() =>
            {
                foreach (var folder in folders)
                {
                    var folderPaths = MediaFolderScanner.CollectMediaPaths(folder, MediaFolderScanner.ReadableExtensions, include, cts.Token);
                    // Stops between folders as soon as a newer drop cancels this scan.
                    if (cts.IsCancellationRequested) return;

                    // A null result means the folder couldn't be read, which is different from an
                    // empty list meaning nothing was found.
                    if (folderPaths is null) unreadable.Add(Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)));
                    else found.AddRange(folderPaths);
                }
            });
        }
        finally
        {
            // Only the scan that is still current clears the flag. A newer drop has already
            // swapped in its own token, and its scan is still running.
            if (ReferenceEquals(scanCts, cts)) IsScanning = false;
        }

        // A superseded scan adds nothing and reports nothing, so its results can't mix into the
        // newer drop's.
        if (cts.IsCancellationRequested) return;

        AppLog.Write("import", $"scan {string.Join(" | ", folders)} includeSubfolders={include} found={found.Count} unreadable={unreadable.Count}");

        if (found.Count == 0)
        {
            if (unreadable.Count > 0) ThemedDialog.Warn(ImportText.Unreadable(unreadable), ImportText.UnreadableTitle);
            else ThemedDialog.Warn(ImportText.NothingFound(folders.Select(f => Path.GetFileName(Path.TrimEndingDirectorySeparator(f))), include), ImportText.NothingFoundTitle);

            return;
        }

        var folderItems = AddFiles(found);
        // Folder files join the same batch count, so failures from either route are reported the
        // same way.
        importBatchSize += folderItems.Count;
        // The selection covers the loose files together with the folder's files, so selecting the
        // folder's files doesn't drop the ones already chosen.
        if (folderItems.Count > 0) SelectionRequested?.Invoke(SelectionAfterImport([.. added, .. folderItems]));
    }

    // What gets selected after a drop — outside the player, only the files the mode can use.
    private IReadOnlyList<MediaItemViewModel> SelectionAfterImport(IReadOnlyList<MediaItemViewModel> batch)
        => ImportSelection.Pick(batch, !IsPlayerMode);

    public void SelectAllVisible()
    {
        var all = VisibleItems.Cast<MediaItemViewModel>().ToList();
        if (all.Count > 0) SelectionRequested?.Invoke(all);
    }

    // For the editor's import: navigates after files arrive, and picking a just-dropped
    // file that is still the sole item would change nothing — so pass what's wanted
    // explicitly and let this do the selecting, in window order.
    public void SelectPaths(IReadOnlyList<string> paths)
    {
        // Paths are normalised the same way AddFiles stores them, so a relative path or a
        // different case still matches.
        var wanted = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var chosen = Items.Where(i => wanted.Contains(i.Path)).ToList();

        if (chosen.Count > 0) SelectionRequested?.Invoke(chosen);
    }

    public Task LoadFileAsync(string file) => ImportAsync([file]);

    private List<MediaItemViewModel> AddFiles(IEnumerable<string> files)
    {
        var added = new List<MediaItemViewModel>();
        foreach (var file in files)
        {
            var full = Path.GetFullPath(file);
            // Duplicates are skipped by full path, ignoring case. Files added earlier in this same
            // loop are already in Items, so repeats within one drop are skipped too.
            if (Items.Any(i => string.Equals(i.Path, full, StringComparison.OrdinalIgnoreCase))) continue;

            var item = new MediaItemViewModel(full);
            Items.Add(item);
            added.Add(item);
            // The probe is not awaited. ProbeItemAsync catches every exception itself, so nothing
            // escapes unobserved.
            _ = ProbeItemAsync(item);
        }

        // What this batch resolved to.
        return added;
    }

    private async Task ProbeItemAsync(MediaItemViewModel item)
    {
        try
        {
            // Through the gate, so a drop of many files doesn't start all their probes at once.
            item.Info = await probeGate.RunAsync(() => MediaProbe.ProbeAsync(paths, item.Path));
        }
        catch (MediaProbeException ex)
        {
            // Our words on the row (never ffprobe's debug line): the row keeps telling
            // what was wrong with it, and the import report names it too.
            AppLog.Warn("import", $"probe failed '{item.Path}': {ex.Reason} :: {ex.Detail}");
            item.ProbeError = ex.Message;

            ReportImportFailure(item, ex.Reason, ex.Detail);
            return;
        }
        catch (Exception ex)
        {
            // A bug, not a file the user can fix — but it still has to tell the user
            // something: an unhandled exception ends the process.
            AppLog.Error("import", $"probe crashed '{item.Path}': {ex}");
            item.ProbeError = ex.Message;

            ReportImportFailure(item, LocText.Of(() => Loc.L("无法识别这个文件，它可能已损坏，或不是音视频文件。")), ex.ToString());
            return;
        }

        // The await may have taken a while, so focus and selection are checked again now that the
        // info has arrived.
        if (item == Focused) ShowFocused();
        if (selected.Contains(item)) UpdateEstimate();
        // The thumbnail needs Info, so it can only start after a successful probe.
        LoadThumbnailAsync(item);
    }

    // A file that won't open at import is removed from the queue and its failure shown
    // on the result panel. One failure shows its message; several show the list, with
    // every file's detail below.
    private void ReportImportFailure(MediaItemViewModel item, LocText message, string detail)
    {
        // The failure is recorded before the row is removed, so the report counts it even though
        // the item is gone.
        importFailures.Add((item.FileName, message, detail));
        RemoveItem(item);

        // This snapshot goes into the deferred text lambdas, so later failures don't change a
        // result that is already shown.
        var failures = importFailures.ToList();
        var name = item.FileName;
        // With a single-file import, the message stands alone. In a batch, it is prefixed with the
        // file name.
        var batch = importBatchSize > 1; // within a batch the lone failure names its file
        if (failures.Count == 1)
        {
            ShowResult(ConvertPhase.Failed,
                LocText.Of(() => Loc.L("无法导入这个文件")),
                LocText.Of(() => batch ? Loc.Lf("{0}：{1}", name, message) : message.ToString()),
                LocText.Fixed(detail));
        }
        else
        {
            ShowResult(ConvertPhase.Failed,
                LocText.Of(() => Loc.Lf("有 {0} 个文件无法导入", failures.Count)),
                LocText.Of(() => string.Join("\n", failures.Select(f => Loc.Lf("{0}：{1}", f.Name, f.Message)))),
                LocText.Fixed(string.Join("\n\n", failures.Select(f => $"── {f.Name}\n{f.Detail}"))));
        }
    }

    private async Task LoadThumbnailAsync(MediaItemViewModel item)
    {
        var info = item.Info;
        if (info is null || !info.HasVideo) return;
        try
        {
            // A fresh name per thumbnail keeps two items from ever writing the same file.
            var file = Path.Combine(AppPaths.ThumbnailDir, Guid.NewGuid().ToString("N") + ".jpg");
            if (!await thumbGate.RunAsync(() => Thumbnailer.CreateAsync(paths, info, file))) return;

            var bitmap = new Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad, not the default OnDemand: the file is read in full here, not later
            // when it may already be gone.
            bitmap.CacheOption = Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(file);
            bitmap.EndInit();
            // Frozen, the bitmap is read-only and can be used from any thread.
            bitmap.Freeze();
            item.Thumbnail = bitmap;
        }
        catch (Exception ex) { AppLog.Write("thumb", item.Path + ": " + ex.Message); }
    }

    public void SetSelection(IEnumerable<MediaItemViewModel> items, MediaItemViewModel lastClicked)
    {
        bool wasMulti = IsMulti;

        // The list's order decides the command order, whatever order the click gave (Ctrl
        // accumulates in click order, band selection doesn't preserve order at all).
        selected = Items.Where(i => items.Contains(i)).ToList();

        BatchRows.Clear();
        if (selected.Count > 1) foreach (var row in selected) BatchRows.Add(row);

        ShowEnqueued(null);

        // Mixed means the same options can't suit every file — the single-file choice
        // drops out (settings are restored per file, so going single gets it back).
        if (IsMulti && RemuxAudioPolicy == RemuxAudioPolicy.Custom)
            RemuxAudioPolicy = RemuxAudioPolicy.All;

        // "Custom track" lists one file's tracks — a batch has no one list to pick from.
        if (IsMulti && AudioPick == AudioPick.Explicit)
            AudioPick = AudioPick.Default;

        // Remux's block lists depend on the selection too — when it crosses one
        // boundary both lists change.
        if (wasMulti != IsMulti)
        {
            OnPropertyChanged(nameof(RemuxAudioPolicies));
            OnPropertyChanged(nameof(AudioPicks));
            OnPropertyChanged(nameof(IsCustomAudio));
            OnPropertyChanged(nameof(BatchTargetHint));
            RefreshAudioVisibility();
        }

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsMulti));
        OnPropertyChanged(nameof(ShowBatchList));
        OnPropertyChanged(nameof(ShowSelectHint));
        OnPropertyChanged(nameof(SidebarHeader));
        OnPropertyChanged(nameof(BatchHeader));
        OnPropertyChanged(nameof(ShowTrim));

        // Show the one that was clicked; otherwise keep the shown item when it is still
        // among the selection (falling back to the first).
        var focus = lastClicked is not null && selected.Contains(lastClicked) ? lastClicked
            : Focused is not null && selected.Contains(Focused) ? Focused
            : selected.FirstOrDefault();

        // Assigning the same value wouldn't raise a change, so the panel is refreshed by hand.
        if (focus == Focused)
            ShowFocused(); // same item, but its detail may have appeared or vanished
        else
            Focused = focus;

        UpdateEstimate();
        RefreshCommands();
    }

    // Only of an already-selected row — it shows that row's profile below, it must not
    // grow into a selection (that is double-click's job, which selects and previews both).
    [RelayCommand]
    private void FocusPreview(MediaItemViewModel item)
    {
        if (item is not null && selected.Contains(item)) Focused = item;
    }

    // Everything the lower panel shows about the item in focus.
    private void ShowFocused()
    {
        var item = Focused;
        SourceFileName = item?.FileName ?? "";

        if (item?.Info is { } info)
        {
            SourceSummary = Describe(info);
            var summary = SourceSummary;
            var prefix = Path.GetFileName(info.Path) + "  ·  ";
            // This relies on Describe always putting the file name and separator first. The detail
            // is the summary without that leading name.
            SourceDetail = summary[prefix.Length..];
            OutputDirectory = OutputDirectoryText(info);
            InfoSimpleText = MediaInfoText.Simple(info);

            // Rebuilt on each focus, not cached with the item: the rows follow the checkbox too.
            InfoRows = InfoDetailed ? MediaInfoText.Detailed(info).Select(r => new InfoRow(r.Key, r.Value)).ToList() : [];
        }
        else
        {
            SourceSummary = item is null ? "" : item.ProbeError ?? Loc.L("正在读取媒体信息…");
            SourceDetail = SourceSummary;
            // This mirrors OutputDirectoryText for an item that has no info yet.
            OutputDirectory = item is null ? "" : outputOverride ?? (IsMulti ? SameFolderText : Path.GetDirectoryName(item.Path)!);
            InfoSimpleText = SourceSummary; // the "cannot analyze" reason, same as the summary
            InfoRows = [];
        }

        // The reference check keeps Source from being set again when it hasn't changed.
        if (!ReferenceEquals(Source, item?.Info)) Source = item?.Info;

        SetIdlePhase();
    }

    private static string SameFolderText => Loc.L("各自源文件所在的文件夹");

    private string OutputDirectoryText(MediaInfo focusedInfo) => outputOverride ?? (IsMulti ? SameFolderText : Path.GetDirectoryName(focusedInfo.Path)!);

    // Every output naming asks its own file — the same overridden-or-source-folder
    // answer the placeholder above gets, per file.
    private string OutputDirFor(MediaInfo info) => outputOverride ?? Path.GetDirectoryName(info.Path)!;

    // What the results panel shows outside a run or an outcome. While the focused item is
    // still reading its info, the phase says so instead of "ready".
    private void SetIdlePhase()
    {
        if (HasResult) return;

        // Empty selection shows the drop prompt. A focused item still probing shows the probing
        // phase instead of ready.
        Phase = !HasSelection ? ConvertPhase.NoFile
            : Focused?.IsProbing == true
                ? ConvertPhase.Probing
                : ConvertPhase.Ready;

        RefreshCommands();
    }

    [RelayCommand]
    private void RevealItem(MediaItemViewModel item)
    {
        // Explorer is opened only for a file that still exists on disk.
        if (item is not null && File.Exists(item.Path))
            Process.Start("explorer.exe", "/select,\"" + item.Path + "\"");
    }

    [RelayCommand]
    private void RemoveItem(MediaItemViewModel item)
    {
        if (item is null) return;

        var index = Items.IndexOf(item);
        if (index < 0) return;

        var wasSelected = selected.Contains(item);
        Items.Remove(item);
        if (!wasSelected) return;

        // The rest of the selection stays; if nothing is left, the item that takes the
        // removed one's place (now at its index, or the new last).
        var remaining = selected.Where(i => i != item).ToList();
        // If no selected item is left, the row that slid into the removed one's place is selected.
        // For example, removing index 2 of three items leaves two, and min(2, 1) = 1 picks the new
        // last one.
        if (remaining.Count == 0 && Items.Count > 0) remaining = [Items[Math.Min(index, Items.Count - 1)]];

        SelectionRequested?.Invoke(remaining);
        // With the queue now empty, nothing would pick a new selection, so the panels are reset
        // directly.
        if (remaining.Count == 0) SetSelection([], null);
    }

    // One line: name, size, duration, picture and audio tracks.
    private static string Describe(MediaInfo m)
    {
        var parts = new List<string> { Path.GetFileName(m.Path), Format.FileSize(m.FileSize), Format.Duration(m.DurationSeconds) };

        var v = m.PrimaryVideo;
        if (v is not null) parts.Add($"{v.CodecName.ToUpperInvariant()} {v.Width}×{v.Height}");

        var audio = m.AudioStreams.ToList();
        if (audio.Count > 0) parts.Add(Loc.Lf("{0} 条音轨 ({1})", audio.Count, audio[0].CodecName));

        return string.Join("  ·  ", parts);
    }

    // MARK: - Estimate

    private void UpdateEstimate()
    {
        // UpdateEstimate runs again once the settings have all been applied.
        if (applyingSettings) return; // settings are being pushed into the VM — the combination isn't final yet

        // A recompute owns these outright — they are rebuilt from the same state
        // per branch below.
        RiskText = QualityRiskText = QualityNoteText = ReencodeNotes = BlockedText = null;
        RemuxPlan = null;

        UpdateAudioFormatRows();
        // A multi-selection takes the batch path, because there is no single Source to estimate
        // from.
        if (IsMulti) { UpdateBatch(); return; }

        if (Source is null)
        {
            EstimateText = "";
            RefreshCommands();
            return;
        }

        if (SelectedMode == ConvertMode.Remux)
        {
            UpdateRemuxPlan(Source);
            return;
        }

        // A target the app cannot honour (a non-numeric size cap) is named where the user
        // asks, instead of being silently read as "use the default".
        if (SettingsProblem() is { } problem)
        {
            BlockedText = problem;
            EstimateText = "";
            return;
        }

        // The preset is taken after the settings check, so it is never built from an unparsable
        // value.
        var p = EffectivePreset(false);

        // Audio extraction: nothing about the picture is decided here, so there is no
        // size/bitrate estimate to show — the plan line says what will happen instead.
        if (SelectedMode == ConvertMode.AudioOnly)
        {
            var result = AudioExtract.Plan(Source, p);
            if (!result.IsEnqueueable)
            {
                BlockedText = Loc.Lf("{0}。", result.BlockedReason);
                EstimateText = "";
                return;
            }

            // The lossless copy names the codec it keeps; the lossy picks name their bitrate.
            EstimateText = AudioFormat switch
            {
                AudioExportFormat.Aac or AudioExportFormat.Mp3 => Loc.Lf("输出 .{0} · {1} · {2} kbps", result.Extension, AudioExtract.DisplayName(AudioFormat), p.AudioBitrateKbps),
                AudioExportFormat.Passthrough => Loc.Lf("输出 .{0} · 原样提取 {1}", result.Extension, RemuxCompatibility.CodecDisplay(result.Track!.CodecName)),
                _ => Loc.Lf("输出 .{0} · {1}", result.Extension, AudioExtract.DisplayName(AudioFormat)),
            };
            return;
        }

        var e = CompressionEstimator.ForPreset(p, Source.FileSize, Source.DurationSeconds, Source.Height);

        if (e.BlockedReason is not null)
        {
            EstimateText = e.BlockedReason;
            BlockedText = e.BlockedReason;
            return;
        }

        var target = p.TargetHeight ?? Source.Height;
        // Width follows the source's aspect ratio at the target height and is rounded to an even
        // number. For example, 1920×1080 scaled to 720 gives 720 × 1920 / 1080 = 1280, halved to
        // 640 and doubled back to 1280. A source height of 0 leaves the width at 0, and the line
        // then shows only "720p".
        var outWidth = Source.Height > 0 ? (int)Math.Round(target * (double)Source.Width / Source.Height / 2.0) * 2 : 0;
        var saved = Math.Max(0L, Source.FileSize - e.EstimatedBytes);
        // A 100 MB source estimated at 60 MB saves 40 MB, shown as 40%. The saving is clamped at
        // zero above, so an estimate larger than the source shows no percentage rather than a
        // negative one.
        var savedPercent = Source.FileSize > 0 ? (int)Math.Round(saved * 100.0 / Source.FileSize) : 0;

        var res = outWidth > 0 ? $"{outWidth}×{target}" : $"{target}p";
        var head = Loc.Lf("输出 {0} {1} · 视频码率 {2} kbps · 预计约 {3}", res, VideoCodec == VideoCodec.Hevc ? "HEVC" : "H.264", e.VideoKbps, Format.FileSize(e.EstimatedBytes));
        EstimateText = head + (savedPercent > 0 ? Loc.Lf("（预计节省 {0}%）", savedPercent) : "");

        QualityRiskText = e.RiskMessage;
        QualityNoteText = e.QualityNote;
        ReencodeNotes = JoinNotes(ReencodeNoteLines(Source));

    }

    // Each fact its own line.
    private IEnumerable<string> ReencodeNoteLines(MediaInfo single)
    {
        // Where a height beats the source, ffmpeg happily rescales — say so.
        if (single is not null && ConvertResolution.IsUpscale(TargetHeightChoice == 0 ? null : TargetHeightChoice, single.Height))
            yield return ConvertResolution.UpscaleNotice;

        if (VideoCodec == VideoCodec.Hevc)
            yield return Loc.L("部分播放器可能播不了 HEVC。Windows 自带播放器需要安装「HEVC 视频扩展」。");

        if (encoders is not null)
        {
            var used = EncoderProbe.Usable(VideoCodec, encoders).FirstOrDefault();
            if (used is not null && used.IsHardware)
                yield return Loc.L("实际体积可能和预计相差较大。");
        }
    }

    private static string? JoinNotes(IEnumerable<string> lines)
    {
        var joined = lines.ToList();
        // No lines gives null rather than an empty string.
        return joined.Count > 0 ? string.Join("\n", joined) : null;
    }

    // A setting that can't be turned into encoder arguments — blocks the conversion the
    // same as not having an encoder does (the app must not run ffmpeg with "undefinedk").
    // Only re-encode reads these two settings (size cap, bitrate); everything else has
    // no value to get wrong.
    private string? SettingsProblem()
    {
        // Other modes never read the two text settings, so nothing can be blocked here for them.
        if (SelectedMode != ConvertMode.Reencode) return null;

        if (TargetMode == ReencodeTargetMode.CapMB && ParsePositive(CapMBText) is null) return Loc.L("体积上限要填一个大于 0 的数字（单位 MB）。");
        // The pattern rejects both an unparsable value (null) and anything above 1,000,000 kbps.
        if (TargetMode == ReencodeTargetMode.ManualKbps && ParsePositive(ManualKbpsText) is not <= 1e6) return Loc.L("视频码率要填一个大于 0 的数字（单位 kbps）。");

        // While encoders is still null (not probed yet), HEVC is not blocked.
        return VideoCodec == Galvilia.Core.Encoders.VideoCodec.Hevc && encoders is not null && !HevcAvailable ? Loc.L("这台电脑上没有能用的 HEVC 编码器，请改用 H.264。") : null;
    }

    // Each format row's note; the lossless-copy row depends on the source's audio track
    // and is switched off when that track can't be copied as it is.
    private void UpdateAudioFormatRows()
    {
        foreach (var row in AudioFormats)
        {
            // The enabled state and note are reset on every pass, so a row switched off for one
            // source comes back for the next.
            row.IsEnabled = true;
            row.Detail = row.Format switch
            {
                AudioExportFormat.Aac => Loc.L("兼容性最广"),
                AudioExportFormat.Mp3 => Loc.L("通用性最好"),
                AudioExportFormat.Wav => Loc.L("无损，体积大"),
                AudioExportFormat.Flac => Loc.L("无损，体积约 WAV 一半"),
                AudioExportFormat.Alac => Loc.L("无损，适合苹果设备"),
                _ => ""
            };

            if (row.Format == AudioExportFormat.Passthrough)
            {
                if (IsMulti)
                {
                    row.Detail = Loc.L("零损失，逐个文件按源编码判定");
                }
                else
                {
                    // A plan with a track but no extension means that track exists but can't be
                    // copied as it is.
                    var plan = Source is null ? null : AudioExtract.Plan(Source, AudioPick, AudioOrdinal, ExplicitAudioIndex, AudioExportFormat.Passthrough);
                    if (plan?.Extension is { } extension)
                    {
                        row.Detail = Loc.Lf("零损失 → .{0}", extension);
                    }
                    else if (plan?.Track is not null)
                    {
                        row.Detail = Loc.L("该音轨不支持（只有 AAC / ALAC / MP3 / FLAC 能原样提取）");
                        row.IsEnabled = false;
                    }
                    else
                    {
                        row.Detail = Loc.L("零损失，按源编码决定扩展名");
                    }
                }
            }
        }
    }

    // The batch check of one row, per mode.
    private RowCheck CheckRow(MediaItemViewModel item) => SelectedMode switch
    {
        ConvertMode.Remux => BatchPrecheck.ForRemux(item.Info, item.ProbeError, RemuxContainer, RemuxAudioPolicy),
        ConvertMode.AudioOnly => BatchPrecheck.ForAudio(item.Info, item.ProbeError, EffectivePreset(true)),
        _ => BatchPrecheck.ForReencode(item.Info, item.ProbeError, EffectivePreset(true)),
    };
}
