/*
 * Describes the action taken on each stable new file in a watched folder and turns it into a
 * ConvertPreset for the dispatcher. ToPreset first calls Normalized, which clamps and snaps every
 * field, so callers may pass any values. For example, Percent 53 becomes 55, LimitMB 22.5 becomes
 * 20 under Math.Round's round-half-to-even, a non-finite LimitMB becomes 25, and an unknown
 * container falls back to mp4. Remux yields a remux preset that keeps all audio, while the other
 * kinds yield an H.264 re-encode aimed at a ratio or an MB cap. WatchRoles supplies the three
 * folder roles and their localized default names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;

namespace Galvilia.Core.Watch;

/// <summary>
/// 监视目录对每个稳定新文件的动作 —— 压成派发器要消费的 <see cref="ConvertPreset"/>（纯逻辑）：
/// 0 无损直通 / 1 按比例压缩（≤原体积 P%）/ 2 限体积压缩（≤X MB）。
/// 重编码一律用 H.264。
/// </summary>
public sealed record WatchAction
{
    /// <summary>取值范围与步进；默认取中档(50%)。</summary>
    public const int MinPercent = 10, MaxPercent = 90, PercentStep = 5;
    /// <summary>
    /// These are doubles so that they clamp directly against LimitMB; the Summary cuts the shown
    /// size down to a whole number of MB.
    /// </summary>
    public const double MinLimitMB = 5, MaxLimitMB = 500, LimitStep = 5;

    /// <summary>可选的输出容器。</summary>
    public static IReadOnlyList<string> Containers { get; } = ["mp4", "mov", "mkv"];

    /// <summary>
    /// Normalized maps an undefined enum value back to CompressRatio. After that, Summary, ToPreset
    /// and the preset Id treat every kind other than Remux and CompressRatio as the MB-cap case.
    /// </summary>
    public WatchActionKind Kind { get; init; } = WatchActionKind.CompressRatio;
    /// <summary>按比例档的目标比例%（<see cref="PercentStep"/> 步进）。</summary>
    public int Percent { get; init; } = 50;
    /// <summary>限体积档的目标体积 MB。</summary>
    public double LimitMB { get; init; } = 25;
    /// <summary>输出容器 —— mp4 / mov / mkv。</summary>
    public string Container { get; init; } = "mp4";
    /// <summary>压缩产物的目标分辨率高度；null = 与源等高（不重缩放）。</summary>
    public int? TargetHeight { get; init; }

    /// <summary>派发器写回时追加到文件名 stem 的后缀 —— 直通 / 压缩各不相同。</summary>
    public string FilenameSuffix => Kind == WatchActionKind.Remux ? "-breeze" : "-compressed";

    /// <summary>一行摘要。</summary>
    public string Summary => Kind switch
    {
        WatchActionKind.Remux => Loc.Lf("无损直通 → {0}", Container.ToUpperInvariant()),
        WatchActionKind.CompressRatio => Loc.Lf("压缩到原始体积的 {0}% → {1}{2}", Percent, Container.ToUpperInvariant(), HeightLabel),
        _ => Loc.Lf("压缩到不大于 {0} MB → {1}{2}", (int)LimitMB, Container.ToUpperInvariant(), HeightLabel),
    };

    /// <summary>
    /// With TargetHeight 720 this gives " · 720p". With null it is empty, so the summary ends at
    /// the container name. Remux summaries never include it.
    /// </summary>
    private string HeightLabel => TargetHeight is { } h ? $" · {h}p" : "";

    /// <summary>把任何输入折回可表达域。</summary>
    public WatchAction Normalized() => this with
    {
        Kind = Enum.IsDefined(Kind) ? Kind : WatchActionKind.CompressRatio,
        // 按比例档：取最近的 PercentStep 档
        Percent = (int)Math.Round(Math.Clamp(Percent, MinPercent, MaxPercent) / (double)PercentStep) * PercentStep,
        LimitMB = double.IsFinite(LimitMB) ? Math.Round(Math.Clamp(LimitMB, MinLimitMB, MaxLimitMB) / LimitStep) * LimitStep : 25,
        Container = Containers.Contains(Container?.ToLowerInvariant() ?? "") ? Container.ToLowerInvariant() : "mp4",
        TargetHeight = Convert.ConvertResolution.IsSupported(TargetHeight) ? TargetHeight : null,
    };

    /// <summary>把这一条动作换成入队用的预设。</summary>
    public ConvertPreset ToPreset(bool fastStart) => Normalized() switch
    {
        var d when d.Kind == WatchActionKind.Remux => new ConvertPreset
        {
            Id = "watch.remux", Name = d.Summary, Mode = ConvertMode.Remux,
            RemuxContainer = d.Container, RemuxAudioPolicy = RemuxAudioPolicy.All,
            FastStart = fastStart,
        },
        // 按比例与体积本质上是同一种"限定体积"编码，差别只在判据（原体积的百分比 vs 绝对字节）
        var d => new ConvertPreset
        {
            Id = d.Kind == WatchActionKind.CompressRatio ? "watch.ratio" : "watch.cap",
            Name = d.Summary, Mode = ConvertMode.Reencode,
            VideoCodec = Encoders.VideoCodec.H264, TargetHeight = d.TargetHeight,
            TargetMode = d.Kind == WatchActionKind.CompressRatio ? ReencodeTargetMode.Ratio : ReencodeTargetMode.CapMB,
            RatioPercent = d.Percent, CapMB = d.LimitMB,
            ReencodeContainer = d.Container,
            FastStart = fastStart,
        },
    };
}

public static class WatchRoles
{
    /// <summary>
    /// A fixed list holding the three roles in the order Inbox, Processed, Output.
    /// </summary>
    public static IReadOnlyList<WatchRole> All { get; } = [WatchRole.Inbox, WatchRole.Processed, WatchRole.Output];

    /// <summary>
    /// Any role other than Inbox and Processed, Output included, gets the "compressed" name. Each
    /// name passes through Loc.L for localization.
    /// </summary>
    public static string DefaultName(WatchRole role) => role switch
    {
        WatchRole.Inbox => Loc.L("待处理"),
        WatchRole.Processed => Loc.L("已处理"),
        _ => Loc.L("已压缩"),
    };
}
