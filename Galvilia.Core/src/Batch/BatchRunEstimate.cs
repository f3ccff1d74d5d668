/*
 * Holds the figures shown before a batch burn starts and turns them into display text and a
 * start/blocked decision. The static helpers BurnSecondsEstimate and OutputBytesEstimate give
 * per-episode numbers from duration, resolution and bitrates, and whoever builds the record fills
 * its init properties. HasEnoughSpace and OutputWritable combine into CanStart, and BlockReason
 * produces the matching message. FormatBytes and FormatDuration build the localized text used in
 * that message and elsewhere in the interface.
 */
using Galvilia.Core.Localization;
using System;

namespace Galvilia.Core.Batch;

/// <summary>
/// 点「压制 [N] 条」之前对这批要做什么的估算。纯数据 + 纯函数：界面只管读成员、管显示。
/// <para><b>估算公式里的每一个数都是参数，不是逻辑</b>：
/// 压制耗时系数 <c>BurnFixedSeconds + 时长 × (BurnFactorBase + BurnFactorPerMegapixel × MP)</c> 在
/// <see cref="BurnSecondsEstimate"/> 里；
/// 输出体积 <see cref="OutputBytesEstimate"/> = 视频码率 × <see cref="VideoBitrateHeadroom"/> + 音轨码率；
/// 磁盘空间容忍系数 <see cref="SpaceHeadroom"/> 在 <see cref="HasEnoughSpace"/> 里，只在读到盘剩余空间时用来判定——
/// 读不到（<see cref="FreeBytes"/> 为 <c>null</c>）时 <see cref="HasEnoughSpace"/> 为真。
/// </para>
/// </summary>
public sealed record BatchRunEstimate
{
    /// <summary>压制耗时的固定开销分量，单位秒。</summary>
    public const double BurnFixedSeconds = 0.5;

    /// <summary>每秒播放时长的基础压制耗时系数。</summary>
    public const double BurnFactorBase = 0.01;

    /// <summary>在 <see cref="BurnFactorBase"/> 之上每百万像素再加的系数。</summary>
    public const double BurnFactorPerMegapixel = 0.0225;

    /// <summary>视频码率冗余系数——估出来的成品视频体积往上放一点，别让界面低报。</summary>
    public const double VideoBitrateHeadroom = 1.15;

    /// <summary>磁盘空间容忍系数（估出来的输出体积 × 1.2）——多留一点余量，别在点下去之后才超。</summary>
    public const double SpaceHeadroom = 1.2;

    /// <summary>统一给字节数一个人话的呈现：二进制进位，GB / MB 保留一位小数。</summary>
    public static string FormatBytes(long bytes)
    {
        // Thresholds use binary units, so 1,610,612,736 bytes becomes "1.5 GB".
        if (bytes >= 1024L * 1024 * 1024)
            return string.Format("{0:0.0} GB", bytes / (1024.0 * 1024 * 1024));
        if (bytes >= 1024L * 1024)
            return string.Format("{0:0.0} MB", bytes / (1024.0 * 1024));
        // KB is shown with no decimals, so 1600 bytes (1.5625 KB) is shown as "2 KB".
        if (bytes >= 1024L)
            return string.Format("{0:0} KB", bytes / 1024.0);
        // Anything below 1024, including zero or negative counts, goes through the localized byte
        // template.
        return Loc.Lf("{0} 字节", bytes);
    }

    /// <summary>要转的字符数。</summary>
    public required int TranslationCharacters { get; init; }

    /// <summary>要转的条目数。</summary>
    public int TranslatedItemCount { get; init; }

    /// <summary>因语言而跳过、不转的条目数。</summary>
    public int LanguageSkippedItemCount { get; init; }

    /// <summary>因语言而跳过、不转的字符数。</summary>
    public int LanguageSkippedCharacters { get; init; }

    /// <summary>走了简繁转换的条目数。</summary>
    public int ScriptConvertedItemCount { get; init; }

    /// <summary>内嵌信息读不到的条目数。</summary>
    public int EmbeddedUnknownCount { get; init; }

    /// <summary>压制耗时，单位秒。</summary>
    public required double BurnSeconds { get; init; }

    /// <summary>输出体积，字节。</summary>
    public required long OutputBytes { get; init; }

    /// <summary>空闲空间——读不到盘信息时就是 <c>null</c>，<see cref="HasEnoughSpace"/> 视作足够、界面不画警告。</summary>
    public long? FreeBytes { get; init; }

    /// <summary>预计占用最多空间的那个盘还需要的空间，字节。</summary>
    public required long NeededOnTightestVolume { get; init; }

    /// <summary><see cref="FreeBytes"/>/<see cref="NeededOnTightestVolume"/> 那条警告说的是哪个盘。界面只在 HasEnoughSpace 为假时用。</summary>
    public required string TightestVolume { get; init; }

    /// <summary>输出目录写不进去时是哪条文件夹路径——界面拿去提示用户换输出目录；能写时为 <c>null</c>。</summary>
    public string? UnwritableFolder { get; init; }

    /// <summary>输出目录写不进去的技术原因，拼进给用户的提示。为 <c>null</c> 时不附原因。</summary>
    public string? UnwritableReason { get; init; }

    /// <summary>输出目录能不能写。</summary>
    public bool OutputWritable => UnwritableFolder is null;

    /// <summary>
    /// Free space must strictly exceed the need times 1.2. For a 10 GB need, exactly 12 GB free
    /// fails. A null FreeBytes counts as enough.
    /// </summary>
    public bool HasEnoughSpace => FreeBytes is not { } free || free > NeededOnTightestVolume * SpaceHeadroom;

    /// <summary>空间够、输出目录也能写时才能开始。</summary>
    public bool CanStart => HasEnoughSpace && OutputWritable;

    /// <summary>点不下去的那条文字原因——能开始时给 <c>null</c>。</summary>
    public string? BlockReason
    {
        get
        {
            // Writability is checked first, so when the folder is unwritable that message is
            // returned even if space is also short.
            if (!OutputWritable)
            {
                // The reason is wrapped in full-width parentheses only when present. Otherwise
                // nothing is appended.
                var reason = UnwritableReason is { } reasonText ? Loc.Lf("（{0}）", reasonText) : "";
                return Loc.Lf("输出目录写不进去：{0}{1}。请在「输出设置 → 更改输出位置…」换一个目录。",
                    UnwritableFolder ?? "", reason);
            }

            // HasEnoughSpace is false only when FreeBytes has a value, so .Value is reached only
            // in that case.
            return HasEnoughSpace ? null : Loc.Lf("磁盘空间可能不够：{0} 剩余 {1}，这一批预计需要 {2}。请清理空间，或把输出位置换到别的盘。",
                TightestVolume, FormatBytes(FreeBytes!.Value), FormatBytes(NeededOnTightestVolume));
        }
    }

    /// <summary>人话描述「烧上字幕要大概多久」。小于 1 秒时直接说不到 1 秒。</summary>
    public static string FormatDuration(double seconds)
    {
        if (seconds < 1) return Loc.L("不到 1 秒");
        // Rounds half away from zero, so 59.5 s becomes 60, which is then shown as "about 1 min 0
        // s".
        var total = (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
        // For example, 3725 s splits into 1 h, 2 min and 5 s.
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var secs = total % 60;
        if (hours <= 0)
        {
            return minutes <= 0 ? Loc.Lf("约 {0} 秒", secs) : Loc.Lf("约 {0} 分 {1} 秒", minutes, secs);
        }
        // Once there is at least one hour, seconds are dropped, so 3725 s reads "about 1 h 2 min".
        return Loc.Lf("约 {0} 小时 {1} 分", hours, minutes);
    }

    /// <summary>估一集的压制秒数（没有时长时为 0）。宽高没读到或非正时按 1080p 估。</summary>
    public static double BurnSecondsEstimate(double durationSeconds, int width, int height)
    {
        // A zero or negative duration returns 0 rather than the fixed overhead.
        if (durationSeconds <= 0) return 0;
        // The fallback is 1920×1080, which is 2.0736 megapixels.
        var megapixels = width > 0 && height > 0 ? width * (double)height / 1_000_000 : 1_920.0 * 1_080 / 1_000_000;
        // For a 1440 s episode at 1080p: 0.5 + 1440 × (0.01 + 0.0225 × 2.0736) ≈ 82.08 s, which is
        // shown as "about 1 min 22 s".
        return BurnFixedSeconds + durationSeconds * (BurnFactorBase + BurnFactorPerMegapixel * megapixels);
    }

    /// <summary>一集的输出体积：（视频码率 × <see cref="VideoBitrateHeadroom"/> + 音轨码率）× 时长，码率单位 kb/s；没有时长时为 0。</summary>
    public static long OutputBytesEstimate(double durationSeconds, int videoKbps, int audioKbps) =>
        durationSeconds <= 0
            ? 0
            : (long)((videoKbps * VideoBitrateHeadroom + audioKbps) * 1_000.0 / 8 * durationSeconds);
}
