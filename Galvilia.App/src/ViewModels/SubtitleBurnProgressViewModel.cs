/*
 * Drives a progress window that shows one queue job at a time, chosen from a set of tracked jobs.
 * Attach listens to the queue's job collection so jobs that leave the queue are dropped. Track
 * adds a job and listens to its property changes. Refresh is the single recompute point: it picks
 * the current job, starts or stops a one-second ticker, raises change for every property,
 * re-evaluates the three commands and updates the log text. All display properties are computed on
 * read from the current job.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;

namespace Galvilia.App.ViewModels;

/// <summary>
/// 进度窗口面对的<b>一个</b>任务——跟着队列里的任务走，一次只显示一个。多个任务的
/// 队列总览是<see cref="QueueViewModel"/>的事。
/// </summary>
public sealed partial class SubtitleBurnProgressViewModel : LocalizedObservable
{
    /// <summary>
    /// 跟着跑——速度和「已用多久」没有回调送，只能自己量。它只在有任务在跑时动，没有
    /// 任务就不动弹。
    /// </summary>
    private readonly DispatcherTimer ticker;

    /// <summary>
    /// Null until Attach; without it, queue-removal tracking and Cancel do nothing.
    /// </summary>
    private ConvertQueue? queue;
    /// <summary>
    /// Set only by Refresh; null means nothing to show, so IsVisible is false.
    /// </summary>
    private QueueJob? current;
    /// <summary>
    /// Kept in Track order, which decides ties in Refresh's FirstOrDefault picks.
    /// </summary>
    private readonly List<QueueJob> jobs = [];
    /// <summary>
    /// Output version last copied into LogText; reset to -1 so the next RefreshLog copies again.
    /// </summary>
    private int shownLogVersion = -1;

    /// <summary>
    /// ffmpeg 原文默认收着。这是一个一键的工具——失败的解释是「应用能读懂的那一行」，
    /// 不是 ffmpeg 的脾气。展开了还要读得到「局面」：末行正在发生的事。
    /// </summary>
    [ObservableProperty]
    private bool isLogExpanded;

    /// <summary>任务到出解释节点的完整记录；已经留档，展开时只要拿这一份现成的摊开。</summary>
    [ObservableProperty]
    private string logText = "";

    public SubtitleBurnProgressViewModel()
    {
        ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick re-runs Refresh so time-based text (elapsed, remaining) advances without job
        // events; Refresh starts and stops the timer.
        ticker.Tick += (_, _) => Refresh();
    }

    /// <summary>绑队列——任务一结束它就从队列里走了，要它惦着自己把那一行领回来。</summary>
    public void Attach(ConvertQueue q)
    {
        queue = q;
        q.Jobs.CollectionChanged += OnQueueJobsChanged;
    }

    /// <summary>
    /// 跟上一个任务——窗口同时只面对一个：有在跑的就跟着它，完了马上跟着下一个转。
    /// </summary>
    public void Track(QueueJob job)
    {
        // Repeated Track calls are ignored, so OnJobChanged is never subscribed twice for one job.
        if (jobs.Contains(job)) return;
        jobs.Add(job);
        job.PropertyChanged += OnJobChanged;
        Refresh();
    }

    /// <summary>「查看队列 ›」——回到队列里去（没接上时什么都不做）。</summary>
    public Action? OpenQueue { get; set; }

    /// <summary>当前在面对的那个任务——它是什么状态，这三个状态字段就是谁的。</summary>
    public bool IsVisible => current is not null;
    public QueueJob? Current => current;

    // 不转换——状态灯是 AccentBar，不用绑转换器。它们是「那时的事实」。
    public bool IsRunning => current?.State is QueueJobState.Running or QueueJobState.Paused;
    public bool IsQueued => current?.State == QueueJobState.Queued;
    public bool IsFinished => current?.IsFinished ?? false;
    public bool IsSucceeded => current?.State == QueueJobState.Succeeded;

    /// <summary>没有终态的任务才亮进度条。</summary>
    public bool ShowProgressBar => current is { IsFinished: false };

    /// <summary>输出文件名——还没生成就用计划的名字。</summary>
    public string FileName => current is null ? "" : current.OutputName ?? PlannedName(current);

    /// <summary>「正在处理」/「正在排队」/不亮。</summary>
    public string OperationText => current?.OperationText ?? "";

    /// <summary>状态徽标——在队列、进度、完成、失败上几乎永远一样，不让它自己换说法。</summary>
    public string StateLabel => current?.StateLabel ?? "";

    /// <summary>进度百分比——Progress（0–1）乘 100。</summary>
    public double Percent => (current?.Progress ?? 0) * 100;

    /// <summary>没有终态时的副行：「进度 NN% · 已用 02:05 · 剩余约 07:12 · 2.0x」。</summary>
    public string ProgressLine
    {
        get
        {
            if (current is null) return "";
            if (current.State == QueueJobState.Queued)
                return Loc.L("等待中：队列里前面还有任务在处理");
            // Cancelling is checked before any progress pieces, so only the cancel message shows.
            if (current.IsCancelling) return Loc.L("正在取消…");

            var parts = new List<string>
            {
                Loc.Lf("进度 {0}", QueueText.Percent(current.Progress)),
            };
            if (Elapsed(current) is { } elapsed) parts.Add(Loc.Lf("已用 {0}", Clock(elapsed)));
            // While running and finalizing, the line stops after elapsed time: no remaining
            // estimate and no speed.
            if (current is { IsFinalizing: true, State: QueueJobState.Running })
            {
                // 时间戳段已经是 100% 了，封装照常还要几秒——进度条拿「剩余」撑着 99% 是假的。
                parts.Add(QueueText.FinalizingShort);
                return string.Join(" · ", parts);
            }

            // Remaining is added only in Running; e.g. 60 s elapsed at 0.25 progress gives 180 s,
            // shown as 00:03:00.
            if (current.State == QueueJobState.Running && Remaining(current) is { } eta)
                parts.Add(Loc.Lf("剩余约 {0}", Clock(eta)));
            // 暂停时 ffmpeg 早停了，速度要么停在 0.0x 要么是上一口气的鬼影——显示出来
            // 就是「暂停了还在跑」，所以干脆不报。
            if (current.State == QueueJobState.Paused) parts.Add(Loc.L("已暂停"));
            else if (current.Speed is { } spd) parts.Add(spd.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>终态详情行：「已完成 · 用时 … · 大小」/「已取消，未生成输出文件。」。</summary>
    public string ResultLine
    {
        get
        {
            // Only finished jobs get a result line; failed and other terminal states fall to the
            // empty default arm.
            if (current is not { IsFinished: true }) return "";
            // Elapsed is null for a job that never started; OfType<string> then drops the null
            // entries so no empty separators appear.
            var elapsed = Elapsed(current) is { } t ? Loc.Lf("用时 {0}", Clock(t)) : null;
            return current.State switch
            {
                QueueJobState.Succeeded =>
                    string.Join(" · ", new[] { Loc.L("已完成"), elapsed,
                        current.OutputSize is { } size ? Format.FileSize(size) : null }.OfType<string>()),
                QueueJobState.Cancelled => Loc.L("已取消，未生成输出文件。"),
                _ => "",
            };
        }
    }

    /// <summary>失败那一行——这就是能复制的那句（<see cref="QueueJob.FailureMessage"/>）。</summary>
    public string? FailureMessage => current?.FailureMessage;

    /// <summary>详情行——失败的技术行、已自动换方案的说明。</summary>
    public string? FailureDetail => current?.FailureDetail;

    /// <summary>「后面还有 N 条」/「M 条失败（在队列里查看）」，没有就不亮。</summary>
    public string MoreText
    {
        get
        {
            if (current is null) return "";
            // Both counts exclude the current job; a failed job is finished, so it lands only in
            // the failed count.
            var pending = jobs.Count(j => j != current && !j.IsFinished);
            var failed = jobs.Count(j => j != current && j.State == QueueJobState.Failed);
            var parts = new List<string>();
            if (pending > 0) parts.Add(Loc.Lf("后面还有 {0} 条", pending));
            if (failed > 0) parts.Add(Loc.Lf("{0} 条失败（在队列里查看）", failed));
            return string.Join(" · ", parts);
        }
    }

    // ── 命令 ───────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Goes through the queue, so this does nothing before Attach.
        if (current is not null) queue?.Cancel(current);
    }

    private bool CanCancel() => current?.CanCancel ?? false;

    [RelayCommand(CanExecute = nameof(CanReveal))]
    private void Reveal()
    {
        var path = current?.Outcome?.OutputPath;
        // The file must still exist; explorer's /select opens its folder with the file
        // highlighted.
        if (path is not null && File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
    }

    private bool CanReveal() => current?.CanReveal ?? false;

    [RelayCommand(CanExecute = nameof(CanOpenLog))]
    private void OpenLog()
    {
        var path = current?.Outcome?.LogPath;
        // Opens the log with the shell's default handler for its extension.
        if (path is not null && File.Exists(path))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Only checks that a log path is set; whether the file exists is checked when the command
    /// runs.
    /// </summary>
    private bool CanOpenLog() => current?.Outcome?.LogPath is not null;

    [RelayCommand]
    private void ShowQueue() => OpenQueue?.Invoke();

    [RelayCommand]
    private void Dismiss()
    {
        // ToList snapshots the finished jobs because Untrack removes from jobs during the loop.
        foreach (var job in jobs.Where(j => j.IsFinished).ToList())
            Untrack(job);
        // With only finished jobs dismissed, current can become null and the window content hides.
        Refresh();
    }

    // ── 内部 ───────────────────────────────────────────────────────────

    private void Untrack(QueueJob job)
    {
        job.PropertyChanged -= OnJobChanged;
        jobs.Remove(job);
    }

    private void OnQueueJobsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (queue is null) return;
        // 已经不在队列里的任务就不再跟着。
        foreach (var job in jobs.Where(j => !queue.Jobs.Contains(j)).ToList())
            Untrack(job);
        Refresh();
    }

    private void OnJobChanged(object? sender, PropertyChangedEventArgs e)
    {
        // 进度 / 速度逐批来——没有 2Hz 上限，那 1Hz 的计时器已经在跑了；其余事件多半
        // 影响别的行，这里每次重算毫无意义。
        if (e.PropertyName is nameof(QueueJob.Progress) or nameof(QueueJob.Speed)) return;
        // Other changes, such as State or FinishedAt, can change which job is current, so they
        // refresh everything.
        Refresh();
    }

    /// <summary>
    /// Order: first running or paused job, then first queued one, then the finished job with the
    /// latest FinishedAt; a missing FinishedAt sorts as MinValue and so loses.
    /// </summary>
    private void Refresh()
    {
        // 在跑的优先——队列挂满的时候窗口就跟着它走。其次是排队里的头一个；
        // 都没有就看最近走完的那个。
        var job = jobs.FirstOrDefault(j => j.State is QueueJobState.Running or QueueJobState.Paused)
                  ?? jobs.FirstOrDefault(j => j.State == QueueJobState.Queued)
                  ?? jobs.Where(j => j.IsFinished).OrderBy(j => j.FinishedAt ?? DateTime.MinValue).LastOrDefault();
        if (job != current)
        {
            current = job;
            // A new current job invalidates the log copy, so its own output is loaded.
            shownLogVersion = -1;
        }

        // The ticker runs while any tracked job is unfinished, queued ones included.
        var live = jobs.Any(j => !j.IsFinished);
        if (live && !ticker.IsEnabled) ticker.Start();
        else if (!live && ticker.IsEnabled) ticker.Stop();

        // An empty property name tells bindings that every property changed.
        OnPropertyChanged(string.Empty);   // 整个换一遍——小窗口，不值得手动接每个字段
        CancelCommand.NotifyCanExecuteChanged();
        RevealCommand.NotifyCanExecuteChanged();
        OpenLogCommand.NotifyCanExecuteChanged();
        // Runs last so LogText follows the job just selected.
        RefreshLog();
    }

    partial void OnIsLogExpandedChanged(bool value)
    {
        // Toggling forces a fresh copy, because nothing was copied while collapsed.
        shownLogVersion = -1;
        RefreshLog();
    }

    private void RefreshLog()
    {
        // While collapsed no text is copied, which is why expanding resets the version.
        if (!IsLogExpanded) return;
        var output = current?.Output;
        // Without output the version reads as 0 and the text as empty.
        var version = output?.Version ?? 0;
        // 进度/速度每秒一来，原文却只在换行时变——用原文的版本号压掉无效摊开。
        if (version == shownLogVersion) return;
        shownLogVersion = version;
        LogText = output?.Text ?? "";
    }

    /// <summary>
    /// Uses base name plus extension when both are set, otherwise the source name.
    /// </summary>
    private static string PlannedName(QueueJob job)
        => job.Request.OutputBaseName is { } b && job.Request.OutputExtension is { } e
            ? b + "." + e
            : job.SourceName;

    /// <summary>从开始到（走完为止）——终态行「用时 …」。</summary>
    private static TimeSpan? Elapsed(QueueJob job)
        => job.StartedAt is { } s ? (job.FinishedAt ?? DateTime.Now) - s : null;

    /// <summary>按已经做完的比例外推还要多久——刚开始、已经做完的时候不报。</summary>
    private static TimeSpan? Remaining(QueueJob job)
    {
        // Under 3 s or under 2% progress the extrapolation is too noisy; at 1 or more nothing
        // remains; the 0.02 floor also keeps division by zero out.
        if (Elapsed(job) is not { } elapsed || elapsed.TotalSeconds < 3
            || job.Progress < 0.02 || job.Progress >= 1) return null;
        return TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - job.Progress) / job.Progress);
    }

    private static string Clock(TimeSpan t)
    {
        // Rounds to whole seconds and clamps negatives to 0; e.g. 3725.4 s gives 3725, shown as
        // 01:02:05.
        var s = (long)Math.Max(0, Math.Round(t.TotalSeconds));
        // Hours are not wrapped at 24, so long durations just grow the hour field.
        return $"{s / 3600:00}:{s / 60 % 60:00}:{s % 60:00}";
    }
}
