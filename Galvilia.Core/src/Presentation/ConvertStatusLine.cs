using Galvilia.Core.Convert;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Maps the convert-page state (stage, encoder, progress, result/error text) to the one-line
/// status text plus its tone. Pure, no Avalonia, so it is testable without UI.
/// </summary>
public static class ConvertStatusLine
{
    /// <summary>
    /// Arm order matters: the Finalizing guard must precede the plain Converting arm, and the
    /// default arm covers the idle stage, where encoder detection outranks CanStart. Progress is
    /// clamped so an overshooting value never prints above 100% or below 0%.
    /// </summary>
    public static (string Text, StatusTone Tone) Describe(Input s) => s.Stage switch
    {
        StatusStage.NoFile => (Loc.L("还没有导入文件"), StatusTone.Muted),
        StatusStage.Probing => (Loc.L("正在读取媒体信息…"), StatusTone.Busy),
        // Post-process phase: ffmpeg has finished encoding and only finalizes the file.
        StatusStage.Converting when s.Finalizing => (Loc.L("正在整理文件（边下边播），大文件需要一会儿…"), StatusTone.Busy),
        StatusStage.Converting => (Loc.Lf("正在转换 · {0:0}%", System.Math.Clamp(s.ProgressPercent, 0, 100)), StatusTone.Busy),
        StatusStage.Succeeded => (Or(s.ResultTitle, Loc.L("转换完成")), StatusTone.Success),
        StatusStage.Failed => (Or(s.ResultTitle, Loc.L("转换失败")), StatusTone.Danger),
        StatusStage.Cancelled => (Or(s.ResultTitle, Loc.L("已取消")), StatusTone.Muted),
        _ => !s.EncodersReady ? (Loc.L("正在检测可用的视频编码器…"), StatusTone.Busy)
            : !s.CanStart ? (Loc.L("暂时不能开始：请先处理右侧设置里的提示"), StatusTone.Warning)
            : (Loc.L("就绪 · 点右上角「开始转换」"), StatusTone.Muted),
    };

    /// <summary>
    /// Whitespace-only titles count as absent, so a blank result title falls back to the stage's
    /// default text.
    /// </summary>
    private static string Or(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>Pure inputs, all already-resolved on the UI side. Stage overrides the rest.</summary>
    public sealed record Input(
        StatusStage Stage,
        bool EncodersReady = true,
        bool CanStart = false,
        double ProgressPercent = 0,
        string ResultTitle = null,
        // Converting phase only: ffmpeg finished and is finalizing the output.
        bool Finalizing = false);
}

/// <summary>The colour meaning of the status line.</summary>
public enum StatusTone
{
    Muted,
    Busy,
    Success,
    Warning,
    Danger,
}

/// <summary>Where the convert page is; <see cref="Ready"/> is the idle stage with a file loaded.</summary>
public enum StatusStage
{
    NoFile,
    Probing,
    Ready,
    Converting,
    Succeeded,
    Failed,
    Cancelled,
}
