using Galvilia.Core.Localization;

namespace Galvilia.Core.Batch;

/// 批量处理一轮进度条上方的「翻译文件 / 生成视频」两行 + 总进度。
public sealed record BatchRunProgress(IReadOnlyList<BatchRunProgress.Row> Rows, bool Translates)
{
    /// <summary>
    /// A skipped step has Total 0, so Done &gt;= Total already holds and the row counts as
    /// finished.
    /// </summary>
    public sealed record Row(BatchRunPhase Phase, int Done, int Total)
    {
        /// 这一行做完了 / 这一步本来就被跳过（翻译没用上）——打对勾。
        public bool IsFinished => Done >= Total;
    }

    /// 第一行还没做完的行号（0 起，全都做完返回 null）。
    public int? CurrentIndex
    {
        get
        {
            var current = Rows.Select((r, i) => (r, i)).FirstOrDefault(t => !t.r.IsFinished);
            // FirstOrDefault on a tuple yields (null, 0) when every row is finished, so a null
            // row, not index 0, marks "all done".
            return current.r == null ? default(int?) : current.i;
        }
    }

    /// 当前主任务已完成 / 总步数 ——总进度条。
    public int DoneSteps => Rows.Sum(r => r.Done);
    /// <summary>
    /// Sums every row, so a skipped phase adds nothing to the overall bar.
    /// </summary>
    public int TotalSteps => Rows.Sum(r => r.Total);

    /// <summary>
    /// Prepare titles the first row as creating subtitle files when no translation is used; every
    /// other phase is the video-encoding row.
    /// </summary>
    public string Title(BatchRunPhase phase)
        => phase == BatchRunPhase.Prepare
            ? (Translates ? Loc.L("翻译字幕") : Loc.L("生成字幕文件"))
            : Loc.L("压制视频");
}

/// 批量处理正在等的那一摊进度
public sealed record BatchActiveProgress(string Key, BatchRunPhase Phase, LocText Label, double? Fraction);

/// 批量处理这一轮跑完后的小结
public sealed record BatchRunSummary(
    int Finished, int Failed, int SkippedByLanguage, int SkippedNoSubtitle, bool WasStopped, TimeSpan Elapsed,
    int TranslatedCharacters = 0, string OutputFolderName = null, int Recognized = 0)
{
    /// 完成、失败、缺字幕跳过都是 0 ——横幅不用出。
    public bool IsEmpty => Finished == 0 && Failed == 0 && SkippedNoSubtitle == 0;

    /// <summary>
    /// A stopped run shows only the finished count, even when some items failed.
    /// </summary>
    public string Headline => WasStopped
        ? Loc.Lf("已停止 · 这一轮完成 {0} 个", Finished)
        : (Failed > 0 ? Loc.Lf("处理完成 · 成功 {0} 个，失败 {1} 个", Finished, Failed)
            : Loc.Lf("处理完成 · 成功 {0} 个", Finished));

    /// 跑了多久 → 给人看的文字，按长短取最自然的两位（「47 秒」「2 分」「1 分 05 秒」「1 小时 12 分」）。
    public static string FormatElapsed(double seconds)
    {
        // Non-finite input (NaN, infinity) counts as 0 and negatives clamp to 0; rounding is half
        // away from zero, so 59.5 becomes 60 and shows as "1 分", not "60 秒".
        int s = Math.Max(0, (int)Math.Round(double.IsFinite(seconds) ? seconds : 0, MidpointRounding.AwayFromZero));
        if (s < 60) return Loc.Lf("{0} 秒", s);
        int minutes = s / 60, sec = s % 60;
        if (minutes < 60) return sec == 0 ? Loc.Lf("{0} 分", minutes) : Loc.Lf("{0} 分 {1} 秒", minutes, sec);
        // 4325 s gives minutes = 72, sec = 5, so hour = 1, min = 12 and the seconds are dropped:
        // "1 小时 12 分".
        int hour = minutes / 60, min = minutes % 60;
        return min == 0 ? Loc.Lf("{0} 小时", hour) : Loc.Lf("{0} 小时 {1} 分", hour, min);
    }
}

/// 批量处理里，因为翻译额度 / 限流或 BreezeWhisper 正忙而暂停在等的这一条
public sealed record BatchQuotaNote(string ItemName, string Reason, int Attempt, bool BreezeWhisperBusy = false)
{
    /// 暂停的标题，BreezeWhisper 正忙时换成对应的说法。
    public string Title => BreezeWhisperBusy ? Loc.L("BreezeWhisper 忙碌暂停") : Loc.L("额度 / 限流暂停");

    /// 「正在等它」那一句话。
    public string ActiveText => BreezeWhisperBusy
        ? Loc.L("BreezeWhisper 正忙，已自动暂停，等它停下后点「继续」从这一条重新翻")
        : Loc.L("翻译额度 / 限流，已自动暂停，点「继续」从这一条重新翻");

    /// 徽章上写的短句。
    public string Badge => BreezeWhisperBusy
        ? Loc.L("BreezeWhisper 正忙，已自动暂停")
        : Loc.L("翻译额度 / 限流，已自动暂停");

    /// 卡片下方那整段话（动作那一行）。
    public string Detail => BreezeWhisperBusy
        ? Loc.Lf("「{0}」翻译时 BreezeWhisper 正忙（在运行实时字幕 / 会议录音），已暂停。\n\n已翻好的内容都保留，没有被判失败。等 BreezeWhisper 停下后点「继续」，从这一条重新翻。（第 {1} 次暂停，超过 {2} 次按失败处理。）", ItemName, Attempt, MaxPauses)
        : Loc.Lf("「{0}」翻译时遇到：{1}。\n\n已翻好的内容都保留，没有被判失败。处理好（充值 / 换 Key / 等限流窗口过去）后点「继续」，从这一条重新翻，已翻好的部分不会再花钱。（第 {2} 次暂停，超过 {3} 次按失败处理。）", ItemName, Reason, Attempt, MaxPauses);

    /// 连着暂停超过这么多次还过不去，就按真失败处理（挂配额也不能停在这儿不动）。
    public const int MaxPauses = 20;
}
