/*
 * Builds the text of the batch completion notice and decides whether to show it.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Batch;

/// 批量队列跑完时的收尾提示：何时弹、弹哪句话。
/// 只在开启提示、未被手动停止、至少有一个成功或失败、且程序不在前台时提示。
public static class CompletionNotice
{
    /// 标题，作 notice 文案（中/英随 Loc）。
    public static string Title => Loc.L("批量字幕处理完成");

    /// 正文摘要；零失败时省去失败数，输出夹名为空时省去产物位置。
    public static string SummaryBody(int finished, int failed, string outputFolderName)
    {
        // Example: 3 finished, 1 failed, folder "Out" gives the success count, then the failure
        // count, then the location, each joined by the localized pattern.
        string sum = Loc.Lf("成功 {0} 个", finished);
        if (failed > 0) sum += Loc.Lf("，失败 {0} 个", failed);
        if (!string.IsNullOrEmpty(outputFolderName)) sum += Loc.Lf("。产物在「{0}」", outputFolderName);
        return sum;
    }

    /// <summary>
    /// A run with zero finished and zero failed items never notifies, even when it was not stopped
    /// and the app is in the background.
    /// </summary>
    public static bool ShouldNotify(bool enabled, BatchRunSummary summary, bool appIsActive)
        => enabled
        && !summary.WasStopped
        && (summary.Finished > 0 || summary.Failed > 0)
        && !appIsActive;
}
