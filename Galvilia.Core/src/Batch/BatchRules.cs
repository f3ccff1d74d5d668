/*
 * Holds pure batch decisions with no I/O: the audio source, a duration cutoff, queue order, and
 * the bitrates a quality level implies, which feed the burn plan.
 */
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Batch;

/// 批量的纯决定：码率档位、原声来源、时长门槛与处理顺序。
public static class BatchRules
{
    /// 小档的原声码率（kbps）。
    public const int SmallAudioKbps = 128;

    /// 原声来源：偏好内嵌且有内嵌轨时用内嵌；否则有伴生文件用伴生，
    /// 再否则用内嵌，都没有则两者皆空。
    public static (string? AudioPath, StreamInfo? Audio) PickSource(string? sibling, StreamInfo? embedded, BatchSourcePreference preference)
        => preference == BatchSourcePreference.PreferEmbedded && embedded is not null
            ? (null, embedded)
            : sibling is not null
                ? (sibling, null)
                : embedded is not null
                    ? (null, embedded)
                    : (null, null);

    /// 「跳过短于」挡不挡：门槛为正、时长已知且短于门槛才挡；等于门槛通过。
    public static bool IsBelowMinimumDuration(double durationSeconds, double? minimum)
        => minimum is > 0 && durationSeconds > 0 && durationSeconds < minimum;

    /// 按处理顺序排队：保持加入顺序时原样返回；否则时长已知的在前、按时长从短到长，
    /// 时长相同再按键的序数比较。
    public static IReadOnlyList<T> InProcessingOrder<T>(IReadOnlyList<T> pending, BatchProcessingOrder order, Func<T, double> duration, Func<T, string> key)
    {
        // Returns the same list instance, not a copy.
        if (order == BatchProcessingOrder.AsAdded) return pending;
        // Unknown durations (0 or below) sort after known ones and then only by key. Example:
        // durations 30, 0, 10 give 10, 30, then the unknown one.
        return [.. pending
            .OrderBy(i => duration(i) > 0 ? 0 : 1)
            .ThenBy(i => duration(i) > 0 ? duration(i) : 0)
            .ThenBy(key, StringComparer.Ordinal)];
    }

    public static IReadOnlyList<BatchItem> InProcessingOrder(IReadOnlyList<BatchItem> pending, BatchProcessingOrder order)
        => InProcessingOrder(pending, order, i => i.DurationSeconds, i => i.Key);

    /// 小档的视频码率上限：随源高度取档（高度未知按 1080 算）。
    public static int SmallVideoKbps(int height)
        => (height > 0 ? height : 1080) switch
        {
            <= 720 => 1200,
            <= 1080 => 2500,
            <= 1440 => 5000,
            _ => 8000,
        };

    /// 画质档位落成的码率：高=沿用源、小=视频取按高度的档位与建议码率中较小者，
    /// 原声 128kbps；其余为自动。
    public static (BitrateMode VideoMode, int VideoKbps, BitrateMode AudioMode, int AudioKbps) BitrateFor(BatchVideoQuality quality, MediaInfo media)
    {
        switch (quality)
        {
            case BatchVideoQuality.High:
                return (BitrateMode.Source, 0, BitrateMode.Source, 0);
            case BatchVideoQuality.Small:
            {
                // This probe has Auto bitrates, so the plan's VideoKbps is the plan's own
                // suggestion for this media.
                SubtitleBurnJob probe = new("", "", "mp4", null, BitrateMode.Auto, 0, BitrateMode.Auto, 0, false, 0, "");
                int suggested = SubtitleBurnPlan.Create(media, probe).VideoKbps;
                // Example: height 720 and a suggested 1800 kbps give min(1200, 1800) = 1200 for
                // video and 128 for audio.
                return (BitrateMode.Custom, Math.Min(SmallVideoKbps(media.Height), suggested), BitrateMode.Custom, SmallAudioKbps);
            }
            default:
                // Every quality other than High and Small falls back to Auto.
                return (BitrateMode.Auto, 0, BitrateMode.Auto, 0);
        }
    }

    /// 按画质档位的码率生成烧录计划。
    public static SubtitleBurnPlan PlanFor(BatchVideoQuality quality, MediaInfo media)
    {
        (BitrateMode v, int vk, BitrateMode a, int ak) = BitrateFor(quality, media);
        // Only the bitrates matter to the plan; fast start, cue count and summary are left empty.
        return SubtitleBurnPlan.Create(media, new SubtitleBurnJob(
            "", "", "mp4", null,
            v, vk, a, ak, false, 0, ""));
    }
}
