namespace Galvilia.Core.Subtitles;

/// <summary>
/// 把滑块字号折算为给定画面高度下的渲染字号（<see cref="SubtitleAssBuilder.ComputeLayout"/> 用）。
/// </summary>
public static class SubtitleFontMetrics
{
    /// <summary>滑块字号按此参考画面高度折算（px）。</summary>
    public const double ReferenceFrameHeight = 397.14285714285717;

    /// <summary>滑块字号 × 画面高度 / 参考高度，至少为 1。</summary>
    public static double RenderedFontSize(double sliderValue, double frameHeight) =>
        Math.Max(1, sliderValue * frameHeight / ReferenceFrameHeight);
}
