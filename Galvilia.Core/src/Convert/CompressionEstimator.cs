/*
 * Converts between bitrate and file size and judges quality risk for a re-encode preset. ForPreset
 * takes the video bitrate either directly or by working back from a target size over the duration.
 * It then estimates the output bytes, blocks a size cap that even the practical minimum bitrate
 * for the height cannot meet, and grades the bitrate against a recommended minimum. The result
 * comes back as an Estimate with a single message chosen by severity.
 */
using Galvilia.Core.Localization;

namespace Galvilia.Core.Convert;

/// <summary>
/// 「码率 ↔ 体积」换算与画质风险估算。
///
/// <para>体积 = (视频码率 + 音频码率)kbps × 时长s ÷ 8 → 字节。</para>
/// </summary>
public static class CompressionEstimator
{
    /// <summary>
    /// Also used by ConvertArguments.Build as the fixed AAC rate, so estimate and output agree.
    /// </summary>
    public const int AudioBitrateKbps = 128;
    public const int MinVideoKbps = 150;
    /// <summary>
    /// A bitrate below half the recommended minimum counts as high risk.
    /// </summary>
    public const double HighRiskFraction = 0.5;

    /// <summary>体积（字节）。<paramref name="videoKbps"/> 是视频码率，<paramref name="durationSeconds"/> 是视频时长。</summary>
    public static long EstimatedBytes(int videoKbps, double durationSeconds)
        => durationSeconds <= 0
            ? 0
            : (long)((videoKbps + AudioBitrateKbps) * 1000d * durationSeconds / 8d);

    /// <summary>
    /// 各输出高度的建议最低码率，低于它画面可能偏糊，低于一半则画质风险高。
    /// </summary>
    public static int RecommendedMinKbps(int height) => height switch
    {
        >= 2160 => 16_000,
        >= 1440 => 10_000,
        >= 1080 => 4_000,
        >= 720 => 2_500,
        _ => 1_000,
    };

    /// <summary>
    /// 各输出高度现实可达的最低视频码率，只用于判断体积上限能否压得进去。
    /// </summary>
    public static int PracticalMinVideoKbps(int height) => height switch
    {
        >= 2160 => 6_700,
        >= 1440 => 2_400,
        >= 1080 => 1_300,
        >= 720 => 600,
        >= 480 => 290,
        _ => 200,
    };

    /// <summary>
    /// 一次估算的结论：视频码率、预计体积、是否有风险及提示文案。
    /// <para><see cref="BlockedReason"/> 非空时无法按目标体积计算；<see cref="QualityNote"/> 是不构成风险的画质提示。</para>
    /// </summary>
    public sealed record Estimate(
        int VideoKbps, long EstimatedBytes, bool IsRisky, string? RiskMessage,
        string? BlockedReason = null, string? QualityNote = null);

    public static Estimate ForPreset(ConvertPreset p, long originalBytes,
        double durationSeconds, int sourceHeight)
    {
        // Without a target height, the source height is used for all thresholds.
        var targetHeight = p.TargetHeight ?? sourceHeight;
        long capBytes = 0L;
        int videoKbps;
        if (p.TargetMode == ReencodeTargetMode.ManualKbps)
        {
            videoKbps = Math.Max(MinVideoKbps, p.ManualKbps);
        }
        else
        {
            // Size-based modes divide by the duration, so an unknown duration returns a blocked
            // estimate with zero bitrate.
            if (durationSeconds <= 0)
                return new Estimate(0, 0, true, Loc.L("时长未知，无法估算"),
                    Loc.L("读不到视频时长，无法按体积计算码率。请改用「手动指定码率」。"));
            if (p.TargetMode == ReencodeTargetMode.CapMB)
                capBytes = (long)(p.CapMB * 1024d * 1024d);
            // Ratio 50% of 100 MB gives 50 MB; the cap mode takes the smaller of the original size
            // and the cap, or just the cap when the original size is unknown.
            var targetBytes = p.TargetMode switch
            {
                // 目标体积占原始体积的百分比，先乘再除。
                ReencodeTargetMode.Ratio => (long)(originalBytes * p.RatioPercent / 100.0),
                _ => originalBytes > 0 ? Math.Min(originalBytes, capBytes) : capBytes,
            };
            // For 50 MB (52,428,800 bytes) over 60 s: ×8 ÷60 ÷1000 ≈ 6990 kbps total, minus 128
            // for audio gives 6862 video, floored at 150.
            var totalKbps = (targetBytes * 8) / durationSeconds / 1000.0;
            videoKbps = Math.Max(MinVideoKbps, (int)totalKbps - AudioBitrateKbps);
        }

        var estimated = EstimatedBytes(videoKbps, durationSeconds);

        // 按现实可达的最低码率也压不进体积上限时要先拦住。
        string? blocked = null;
        // capBytes is non-zero only in CapMB mode, so only caps are checked against the practical
        // minimum.
        if (capBytes > 0)
        {
            // A 1080p, 600 s clip with a 50 MB cap needs at least (1300+128)×1000×600÷8 =
            // 107,100,000 bytes, which is over 52,428,800, so it is blocked.
            var practicalMin = EstimatedBytes(
                Math.Max(videoKbps, PracticalMinVideoKbps(targetHeight)), durationSeconds);
            if (practicalMin > capBytes)
            {
                estimated = practicalMin;
                blocked = Loc.Lf(
                    "这个视频时长 {0}，按 {1}p 最少也要约 {2}，压不到 {3}（光音频就约 {4}）。降低分辨率能再小一些。",
                    Format.Duration(durationSeconds), targetHeight,
                    Format.FileSize(practicalMin), Format.FileSize(capBytes),
                    Format.FileSize(EstimatedBytes(0, durationSeconds)));
            }
        }

        var min = RecommendedMinKbps(targetHeight);
        // At 1080p the minimum is 4000, so under 2000 is risky and 2000–3999 gets only a quality
        // note.
        var risky = videoKbps < min * HighRiskFraction;
        var belowRecommendedMin = videoKbps < min;
        var bigger = originalBytes > 0 && estimated > originalBytes;
        string? msg = null;
        // 输出估算反而比原文件大是最严重的情况，优先提示。
        string? quality = null;
        // Only one message is chosen, in order: larger than the original, blocked, then risky; the
        // quality note appears only when none of these apply.
        if (bigger)
            msg = Loc.Lf("预计输出约 {0}，比原文件（{1}）还大，压缩没有意义", Format.FileSize(estimated), Format.FileSize(originalBytes));
        else if (blocked is not null)
            msg = blocked;
        else if (risky)
            msg = Loc.Lf("画质风险高：码率约 {0} kbps，画面会明显模糊", videoKbps);
        else if (belowRecommendedMin)
            quality = Loc.Lf("码率约 {0} kbps，画面可能偏糊", videoKbps);

        // Being below the recommended minimum alone does not set IsRisky.
        return new Estimate(videoKbps, estimated, risky || bigger || blocked is not null, msg, BlockedReason: blocked, QualityNote: quality);
    }
}
