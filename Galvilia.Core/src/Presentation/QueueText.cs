using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Queue;
using Galvilia.Core.Watch;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Every word the queue surface shows — both the per-row block (<c>JobListView</c>) and the
/// summary/progress panel (<c>QueueOverview</c>), so the two rendered views can't drift apart.
///
/// The sentences use <see cref="Loc"/>; the structure and the symbols (- · = /) stay shared.
/// </summary>
public static class QueueText
{
    // ----- the one-line description of a job's operation ---------------------------------

    /// <summary>
    /// «What this conversion will do», naming every choice the job was queued with.
    ///
    /// Every branch reads the job's OWN fields, never the live selection:
    ///
    /// • burn/mux reads the subtitle job's container, the cap and the cue count;
    /// • remux reads <see cref="ConvertPreset.RemuxContainer"/> and the trim;
    /// • audio reads the extension the file will actually get;
    /// • reencode reads the preset the job carries.
    ///
    /// Precedence: subtitle burn → subtitle mux → the preset's mode.
    /// </summary>
    public static string OperationLabel(ConvertRequest request)
    {
        var preset = request.Preset;

        // Burn is checked before mux, so a request carrying both is labelled as a burn.
        if (request.SubtitleBurn is { } burn)
        {
            var cap = burn.MaxHeight is { } h ? $" · ≤{h}p" : "";
            return Loc.Lf("字幕烧录 → {0}", RemuxCompatibility.DisplayName(burn.Container))
                + cap + Loc.Lf(" · {0} 条", burn.CueCount);
        }

        if (request.SubtitleMux is { } mux)
            return Loc.Lf("软字幕封装 → {0} · {1} 条", RemuxCompatibility.DisplayName(mux.Container), mux.CueCount);

        return preset.Mode switch
        {
            // TrimRange start/end are source-timeline seconds; the source's StartTime is subtracted
            // so the span reads relative to the file's own start.
            ConvertMode.Remux => RemuxLabel(preset, request.Trim, request.Source.StartTime),

            // The extension the file will actually get rather than the format's own — see
            // ConvertPreset.OutputExtensionFor.
            ConvertMode.AudioOnly => Loc.Lf("只要音频 · {0}", preset.OutputExtensionFor(request.Source).ToUpperInvariant()),

            _ => Loc.Lf("重新编码 · {0}", ReencodeName(preset)),
        };
    }

    /// «无损直通 → MOV», with the trim span appended when the job carries one.
    static string RemuxLabel(ConvertPreset p, TrimRange? trim, double sourceStart)
    {
        var label = Loc.Lf("无损直通 → {0}", RemuxCompatibility.DisplayName(p.RemuxContainer));
        // Both ends are timeline times; the source's own start is subtracted from each.
        return trim is { } r
            ? label + Loc.Lf(" · 裁剪 {0}–{1}", Convert.Timecode.Format(Math.Max(0, r.Start - sourceStart)), Convert.Timecode.Format(Math.Max(0, r.End - sourceStart)))
            : label;
    }

    /// <summary>
    /// The reencode name for a job's preset: the panel's settings, a watch rule's summary, or the
    /// preset's own name.
    /// </summary>
    static string ReencodeName(ConvertPreset p) => p.Id switch
    {
        "panel" =>
            ConvertPanelSettings.ReencodeName(new ConvertPanelSettings
            {
                VideoCodec = p.VideoCodec,
                TargetHeight = p.TargetHeight,
                TargetMode = p.TargetMode,
                RatioPercent = p.RatioPercent,
                CapMB = p.CapMB,
                ManualKbps = p.ManualKbps,
            }),
        "watch.ratio" or "watch.cap" => new WatchAction
        {
            Kind = p.Id == "watch.ratio" ? WatchActionKind.CompressRatio : WatchActionKind.Cap,
            Percent = p.RatioPercent,
            LimitMB = p.CapMB,
            Container = p.ReencodeContainer,
            TargetHeight = p.TargetHeight,
        }.Summary,
        _ => p.Name,
    };

    // ----- queue row and window ----------------------------------------------------------

    /// <summary>The one word per <see cref="QueueJobState"/>, shared by both rendered views.</summary>
    public static string StateLabel(QueueJobState state) => state switch
    {
        QueueJobState.Queued => Loc.L("等待中"),
        QueueJobState.Running => Loc.L("进行中"),
        QueueJobState.Paused => Loc.L("已暂停"),
        QueueJobState.Succeeded => Loc.L("成功"),
        QueueJobState.Failed => Loc.L("失败"),
        _ => Loc.L("已取消"),
    };

    /// <summary>«42% · 1.2x», or «42% · 正在整理文件（边下边播）…» once the file is being finalized.</summary>
    public static string ProgressLine(double fraction, double? speed, bool finalizing = false) =>
        Percent(fraction) + (finalizing
            ? " · " + FinalizingShort
            : speed is { } x ? " · " + x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x" : "");

    public static string FinalizingShort => Loc.L("正在整理文件（边下边播）…");

    /// <summary>The progress panel's first line: «总进度 2 / 5 · 正在处理第 3 个：samples.mov».</summary>
    public static string TotalLine(QueueRunProgress p) =>
        Loc.Lf("总进度 {0} / {1}", p.Finished, p.Total) +
        (p.CurrentIndex is { } i && p.CurrentName is not null
            ? Loc.Lf(" · 正在处理第 {0} 个：{1}", i, p.CurrentName)
            : "");

    public static string CurrentLabel(QueueRunProgress p) =>
        p.CurrentName is null ? Loc.L("当前：准备中…") : Loc.Lf("当前：{0}", p.CurrentName);

    public static string AllLabel(QueueRunProgress p) => Loc.Lf("全部：已完成 {0} / {1}", p.Finished, p.Total);

    /// <summary>The one spot the «x%» shape is written.</summary>
    public static string Percent(double fraction) => $"{Math.Round(Math.Clamp(fraction, 0, 1) * 100):0}%";

    /// <summary>«队列已处理完：成功 3 个 · 失败 1 个», failed/cancelled only when non-zero.</summary>
    public static string RunSummary(int succeeded, int failed, int cancelled)
    {
        // The success count is always shown, even when it is zero.
        var parts = new List<string> { Loc.Lf("成功 {0} 个", succeeded) };
        if (failed > 0) parts.Add(Loc.Lf("失败 {0} 个", failed));
        if (cancelled > 0) parts.Add(Loc.Lf("取消 {0} 个", cancelled));
        return Loc.L("队列已处理完：") + string.Join(" · ", parts);
    }
}
