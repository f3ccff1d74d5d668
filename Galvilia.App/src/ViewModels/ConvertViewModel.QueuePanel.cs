/*
 * Turns finished queue runs into the result page, and handles the queue panel, the per-row job
 * buttons and the result-page buttons. ShowRunResult builds localized title, message and detail
 * texts and hands them to ShowResult. ShowResult stores them in resultTexts, and RenderResult
 * copies them into the bound Result* properties. ClearResult resets the stored texts, paths and
 * phase. Row commands ignore a null job and forward to Queue. Commands that reveal or open files
 * do nothing unless the path exists on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;

namespace Galvilia.App.ViewModels;

public partial class ConvertViewModel : LocalizedObservable
{
    // 队列跑完的结果：单个任务显示它自己的结果，多个任务显示汇总。
    private void ShowRunResult(IReadOnlyList<QueueJob> ran)
    {
        // A single job reports its own outcome, and any state other than Succeeded or Cancelled is
        // shown as a failure.
        if (ran.Count == 1)
        {
            var job = ran[0];
            var o = job.Outcome;
            // A missing output size is formatted as zero.
            var size = Format.FileSize(job.OutputSize ?? 0);
            switch (job.State)
            {
                case QueueJobState.Succeeded:
                    ShowResult(ConvertPhase.Succeeded,
                        LocText.Of(() => Loc.L("转换完成")), LocText.Of(() => Loc.Lf("已生成 {0}（{1}）", job.OutputName, size)),
                        LocText.Fixed(""), o!.OutputPath, o.LogPath);
                    break;
                case QueueJobState.Cancelled:
                    ShowResult(ConvertPhase.Cancelled, LocText.Of(() => Loc.L("已取消")),
                        o!.UserMessage ?? LocText.Of(() => Loc.L("已取消，未生成输出文件。")),
                        LocText.Fixed(""), null, o.LogPath);
                    break;
                default:
                    ShowResult(ConvertPhase.Failed, LocText.Of(() => Loc.L("转换失败")), LocText.Of(() => o!.UserMessage),
                        o!.Detail ?? LocText.Fixed(""), null, o.LogPath);
                    break;
            }
            return;
        }

        var ok = ran.Where(j => j.State == QueueJobState.Succeeded).ToList();
        var failed = ran.Where(j => j.State == QueueJobState.Failed).ToList();
        var cancelled = ran.Count(j => j.State == QueueJobState.Cancelled);

        // Any failure decides the phase, then any success, otherwise Cancelled. For example, 2
        // succeeded and 1 failed gives Failed, while 3 cancelled jobs give Cancelled.
        var phase = failed.Count > 0 ? ConvertPhase.Failed
                  : ok.Count > 0 ? ConvertPhase.Succeeded : ConvertPhase.Cancelled;
        // The message lists each failed job with its user message plus a retry hint; if nothing
        // failed, it lists each output with its size; if all were cancelled, it is empty.
        var message = LocText.Of(() =>
        {
            if (failed.Count > 0)
                return string.Join("\n", failed.Select(j => Loc.Lf("{0}：{1}", j.SourceName, j.Outcome?.UserMessage)))
                     + Loc.L("\n失败的可以在队列里重试。");
            if (ok.Count > 0)
                return string.Join("\n", ok.Select(j => Loc.Lf("{0}（{1}）", j.OutputName, Format.FileSize(j.OutputSize ?? 0))));
            return "";
        });
        // The detail joins only failed jobs whose detail is not blank, each headed by its source
        // name and separated by a blank line.
        var detail = LocText.Of(() => string.Join("\n\n", failed.Where(j => !string.IsNullOrWhiteSpace(j.Outcome?.Detail))
                                                               .Select(j => $"── {j.SourceName}\n{j.Outcome!.Detail}")));
        // The output button targets the last successful job, and the log prefers the last failed
        // job, falling back to the last successful one.
        ShowResult(phase,
            LocText.Of(() => QueueText.RunSummary(ok.Count, failed.Count, cancelled)),
            message,
            detail,
            ok.LastOrDefault()?.Outcome?.OutputPath,
            failed.LastOrDefault()?.Outcome?.LogPath ?? ok.LastOrDefault()?.Outcome?.LogPath);
    }

    // ───────── 队列面板 ─────────
    [RelayCommand]
    private void ToggleQueuePanel() => IsQueuePanelOpen = !IsQueuePanelOpen;

    [RelayCommand]
    private void OpenQueuePanel() => IsQueuePanelOpen = true;

    public EncoderProbeResult? EncoderResult => encoders;

    // H.264 编码器下拉：探测结果里能用的编码器名，按 Usable 的顺序。
    public IReadOnlyList<string> UsableH264EncoderNames
    {
        get
        {
            // Before encoder probing has produced a result, the dropdown is empty.
            if (encoders == null) return Array.Empty<string>();
            var names = new List<string>();
            names.AddRange(EncoderProbe.Usable(VideoCodec.H264, encoders).Select(e => e.FfmpegName));
            return names.AsReadOnly();
        }
    }

    // ───────── 队列列表行按钮 ─────────
    [RelayCommand]
    private void PauseJob(QueueJob job) { if (job != null) Queue.Pause(job); }

    [RelayCommand]
    private void ResumeJob(QueueJob job) { if (job != null) Queue.Resume(job); }

    [RelayCommand]
    private void CancelJob(QueueJob job) { if (job != null) Queue.Cancel(job); }

    [RelayCommand]
    private void RetryJob(QueueJob job)
    {
        if (job == null) return;
        // When the queue refuses new jobs, a rejection is shown and the job and the current result
        // are left untouched.
        if (!Queue.AcceptsNewJobs())
        {
            ShowQueueRejected();
            return;
        }
        // The previous result is cleared before the retried job is queued again.
        ClearResult();
        Queue.Retry(job);
    }

    [RelayCommand]
    private void RemoveJob(QueueJob job) { if (job != null) Queue.Remove(job); }

    [RelayCommand(CanExecute = nameof(CanClearFinished))]
    private void ClearFinished() => Queue.ClearFinished();

    /// <summary>
    /// Enables Clear Finished only while the queue reports something to clear.
    /// </summary>
    private bool CanClearFinished() => Queue.HasClearable;

    [RelayCommand]
    private void RevealJob(QueueJob job)
    {
        var path = job?.Outcome?.OutputPath;
        // Opens Explorer with the output file selected.
        if (path != null && File.Exists(path))
            Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    [RelayCommand]
    private void OpenJobLog(QueueJob job)
    {
        var path = job?.Outcome?.LogPath;
        // Shell execution opens the log with whatever application the system associates with its
        // file type.
        if (path != null && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    // 取消正在跑的那个。
    [RelayCommand(CanExecute = nameof(IsQueueRunning))]
    private void CancelCurrent() => Queue.CancelActive();

    // ───────── 结果页 ─────────
    private void ClearResult()
    {
        resultTexts = null;
        ResultTitle = ResultMessage = ResultDetail = "";
        OutputPath = LogPath = null;
        // Phase returns to Ready only while a result is showing, and SetIdlePhase runs in every
        // case.
        if (HasResult) Phase = ConvertPhase.Ready;
        SetIdlePhase();
    }

    private void RenderResult()
    {
        // After ClearResult nothing is stored, so the cleared properties stay empty.
        if (resultTexts is not { } res) return;
        ResultTitle = res.Title;
        ResultMessage = res.Message;
        ResultDetail = res.Detail;
    }

    private void ShowResult(ConvertPhase p, LocText title, LocText message, LocText detail, string? output = null, string? log = null)
    {
        // The LocText values are kept rather than plain strings so that RenderResult can rebuild
        // the text later. The texts and paths are set before Phase, so they are filled by the time
        // the phase changes.
        resultTexts = (title, message, detail);
        RenderResult();
        OutputPath = output;
        LogPath = log;
        Phase = p;
    }

    [RelayCommand]
    private void RevealOutput()
    {
        if (OutputPath != null && File.Exists(OutputPath))
            Process.Start("explorer.exe", $"/select,\"{OutputPath}\"");
    }

    [RelayCommand]
    private void OpenLog()
    {
        if (LogPath != null && File.Exists(LogPath))
            Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyDetail()
    {
        // Any clipboard error is swallowed, so copying fails silently.
        try { System.Windows.Clipboard.SetText(ResultDetail); } catch { }
    }
}
