using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Presentation;

/// <summary>
/// Batch mode's per-file verdict against the <i>currently selected</i> output options.
///
/// A single conversion already shows an incompatible remux target as «Can't remux this» and
/// disables the button. A <i>batch</i> gets the same information here, per row: which files will
/// be queued, which will be skipped at enqueue time and why, plus one summary banner for the whole
/// selection and the «已加入队列» message once it has been queued.
/// </summary>
public static class BatchPrecheck
{
    // Every "skipped at enqueue time" row says so up front.
    public static string SkipSuffixConvert => Loc.L("\n入队时会跳过这个文件，其余文件照常转换。");
    public static string SkipSuffixExport => Loc.L("\n入队时会跳过这个文件，其余文件照常导出。");

    // ----- per-row verdicts ---------------------------------------------------------------

    static RowCheck Pending(string help) => new(false, new RowBadge[] { new(Loc.L("读取中"), BadgeTint.Muted, help) });
    static RowCheck Unreadable(string error, string suffix) =>
        new(false, new RowBadge[] { new(Loc.L("读不出"), BadgeTint.Warning, error + suffix) });

    public static RowCheck ForRemux(
        MediaInfo? info, string? probeError, string container, RemuxAudioPolicy policy)
    {
        // A probe error wins over a missing MediaInfo, so a failed read is reported as unreadable
        // rather than left showing «读取中» forever.
        if (probeError != null) return Unreadable(probeError, SkipSuffixConvert);
        if (info is null) return Pending(Loc.L("正在读取媒体信息，读完才能判断能否直通"));

        // Key off policy + container, so that a container that drops subtitle tracks reads
        // «N subtitles dropped» rather than «remux it as is».
        var plan = RemuxPlanner.Plan(info, container, EffectiveBatchPolicy(policy));
        // An incompatible plan is not enqueueable; the blocked reason falls back to a generic
        // wording when the planner gives none.
        if (!plan.IsCompatible)
            return new RowCheck(false, new RowBadge[] { new(Loc.L("不兼容"), BadgeTint.Warning, (plan.BlockedReason ?? Loc.L("与目标封装不兼容")) + SkipSuffixConvert) });

        // A compatible file is always enqueueable; these badges only annotate it and may be empty.
        var badges = new List<RowBadge>();
        // See RemuxPlan.RedundantSameContainerCopy for why the result is surfaced here.
        if (plan.IsRedundantSameContainerCopy)
            badges.Add(new(Loc.L("输出跟源一致"), BadgeTint.Warning, Loc.L("目标封装跟源相同且所有轨都保留，输出内容跟源文件一致；换成其它封装才有实际作用。")));
        // A softer note than «not compatible»: the file still goes in, the dropped subtitle tracks
        // are simply named so the loss isn't a surprise when the run lands.
        if (plan.DroppedSubtitleCount > 0)
            badges.Add(new(Loc.Lf("丢 {0} 条字幕", plan.DroppedSubtitleCount), BadgeTint.Warning, plan.SubtitleNotice ?? ""));
        return new RowCheck(true, badges);
    }

    /// <summary>
    /// Custom has no single menu toggle to consult for a batch — Custom's per-track selection is
    /// per file, so a batch falls back to <c>All</c>.
    /// </summary>
    public static RemuxAudioPolicy EffectiveBatchPolicy(RemuxAudioPolicy policy) =>
        policy == RemuxAudioPolicy.Custom ? RemuxAudioPolicy.All : policy;

    public static RowCheck ForReencode(MediaInfo? info, string? probeError, ConvertPreset preset)
    {
        if (probeError != null) return Unreadable(probeError, SkipSuffixConvert);
        if (info is null) return Pending(Loc.L("正在读取媒体信息，读完才能估算目标码率"));
        if (!info.HasVideo)
            return new RowCheck(false, new RowBadge[] { new(Loc.L("跳过"), BadgeTint.Warning, Loc.L("这个文件没有视频画面，无法按视频预设转换。") + SkipSuffixConvert) });

        // The estimate needs size, duration and height; its blocked reason turns the row into a
        // skip instead of a queued job.
        var est = CompressionEstimator.ForPreset(preset, info.FileSize, info.DurationSeconds, info.Height);
        if (est.BlockedReason != null)
            return new RowCheck(false, new RowBadge[] { new(Loc.L("跳过"), BadgeTint.Warning, est.BlockedReason + SkipSuffixConvert) });

        // Use `Format.FileSize(...)` as everywhere else, so a batch row's badge line and its
        // tooltip format their byte counts identically.
        var savedBytes = Math.Max(0L, info.FileSize - est.EstimatedBytes);
        // Rounded to a whole percent with a zero-size guard; e.g. 200 MB down to 150 MB saves 50
        // MB, which is 25%.
        var savedPct = info.FileSize > 0 ? (int)Math.Round(savedBytes * 100.0 / info.FileSize) : 0;
        var detail =
            Loc.Lf("原始 {0} → 预计 {1}", Format.FileSize(info.FileSize), Format.FileSize(est.EstimatedBytes))
            + (savedPct > 0 ? Loc.Lf("（预计节省 {0}%）", savedPct) : "")
            + Loc.Lf("\n目标视频码率 {0} kbps", est.VideoKbps);

        var badges = new List<RowBadge>
        {
            new("→ " + Format.FileSize(est.EstimatedBytes), BadgeTint.Muted, detail),
        };

        // A risky estimate stays a normal queued job with the flag carried on it.
        if (est.IsRisky && est.RiskMessage != null)
            badges.Add(new(Loc.L("风险"), BadgeTint.Warning, est.RiskMessage + Loc.L("\n这一条仍会入队（开始前会再确认一次）。")));

        // These byte counts and the risk flag feed ReencodeTotals; rows built by other paths leave
        // them at their defaults.
        return new RowCheck(true, badges) { OriginalBytes = info.FileSize, ProjectedBytes = est.EstimatedBytes, IsRisky = est.IsRisky };
    }

    public static RowCheck ForAudio(MediaInfo? info, string? probeError, ConvertPreset preset)
    {
        if (probeError != null) return Unreadable(probeError, SkipSuffixExport);
        if (info is null) return Pending(Loc.L("正在读取媒体信息，读完才能判断能不能提取音频"));

        // The same pre-check the «Export audio only» menu item runs (AudioExtractPlan), so the
        // menu item and the batch row can't disagree. A file that can't be exported lands in
        // the skip bucket instead of being queued to fail.
        var plan = AudioExtract.Plan(info, preset);
        // The blocked reason is appended as is, so an unenqueueable plan is expected to carry one.
        if (!plan.IsEnqueueable)
            return new RowCheck(false, new RowBadge[] { new(Loc.L("跳过"), BadgeTint.Warning, plan.BlockedReason + SkipSuffixExport) });

        // Extension feeds Summarize's mixed-extension line for AudioOnly batches.
        var ext = plan.Extension;
        // «原样提取» when the input track is copied as is.
        var outFmt = preset.AudioFormat == AudioExportFormat.Passthrough
            ? Loc.Lf("原样提取 {0}，不重新编码", RemuxCompatibility.CodecDisplay(plan.Track!.CodecName))
            : preset.AudioFormat is AudioExportFormat.Mp3 or AudioExportFormat.Aac
                ? $"{AudioExtract.DisplayName(preset.AudioFormat)} · {preset.AudioBitrateKbps} kbps"
                : AudioExtract.DisplayName(preset.AudioFormat);
        var badges = new List<RowBadge>
        {
            new("→ ." + ext, BadgeTint.Muted, Loc.Lf("输出 .{0} · {1}", ext, outFmt)),
        };
        return new RowCheck(true, badges) { Extension = ext };
    }

    // ----- the banner summary and the terminal failure ------------------------------------

    // One sentence both batch panels say, so the two screens can't drift.
    //
    // For Audio it also names the extension set when the batch produces more than one kind of
    // output file, which is exactly what the set lets you see before committing.
    public static (string Summary, string? FailureLines) Summarize(ConvertMode mode, IReadOnlyList<RowCheck> rows, string container)
    {
        var enqueued = rows.Count(r => r.IsEnqueueable);
        var skipped = rows.Count - enqueued;
        // The container's display name for the remux wording.
        var to = RemuxCompatibility.DisplayName(container);

        var head = mode switch
        {
            ConvertMode.Remux => skipped > 0
                // Names the same reasons the rows' own «不兼容» / «读不出» badges give.
                ? Loc.Lf("{0} 个可直通 · {1} 个与 {2} 不兼容或暂时读不出，入队时跳过（列表里已标注）", enqueued, skipped, to)
                : Loc.Lf("{0} 个文件都与 {1} 兼容，可直通", enqueued, to),
            ConvertMode.AudioOnly => skipped > 0
                ? Loc.Lf("{0} 个可导出 · {1} 个会被跳过（列表里已逐条标注原因）", enqueued, skipped)
                : Loc.Lf("{0} 个文件都可以导出音频", enqueued),
            _ => skipped > 0
                ? Loc.Lf("{0} 个可转换 · {1} 个会被跳过（列表里已逐条标注原因）", enqueued, skipped)
                : Loc.Lf("{0} 个文件都可以转换", enqueued),
        };

        // Mixed output extensions are named in the summary that is already on screen.
        if (mode == ConvertMode.AudioOnly)
        {
            // Ordinal ordering keeps the listed extensions in a stable order, e.g. «.m4a / .mp3».
            var extensions = rows.Where(r => r.IsEnqueueable && r.Extension != null)
                .Select(r => r.Extension!).Distinct().OrderBy(e => e, StringComparer.Ordinal).ToList();
            if (extensions.Count > 1)
                head += Loc.Lf("\n这一批会产出 {0} 多种文件", string.Join(" / ", extensions.Select(e => "." + e)));
        }

        // Totals appear only when at least one row is queued; with none, only the failure text
        // applies.
        if (mode == ConvertMode.Reencode && enqueued > 0)
        {
            var (orig, proj, savedPct, risky) = ReencodeTotals(rows);
            head += Loc.Lf("\n原始合计 {0} → 预计 {1}", Format.FileSize(orig), Format.FileSize(proj)) +
                    (savedPct > 0 ? Loc.Lf(" · 预计节省 {0}（{1}%）", Format.FileSize(orig - proj), savedPct) : "");
            if (risky > 0)
                head += Loc.Lf("\n其中 {0} 个在当前设置下码率过低或压不下去，点「开始转换」时会再确认一次", risky);
        }

        if (mode == ConvertMode.Remux)
        {
            // This matches the row badge by its localized text, so the wording here and in
            // ForRemux must stay the same string.
            var identicalCopies = rows.Count(r => r.IsEnqueueable && r.Badges.Any(b => b.Text == Loc.L("输出跟源一致")));
            if (identicalCopies > 0)
                head += Loc.Lf("\n其中 {0} 个与源封装相同且所有轨都保留，输出内容跟源文件一致", identicalCopies);
        }

        string? failed = null;
        // FailureLines stays null whenever any row is enqueueable.
        if (enqueued == 0)
            failed = mode switch
            {
                ConvertMode.Remux => Loc.Lf("选中的 {0} 个文件没有一个能直通到 {1}。换一种封装格式，或改用「重新编码」。", rows.Count, to),
                ConvertMode.AudioOnly => Loc.Lf("选中的 {0} 个文件没有一个能提取音频（列表里已逐条标注原因）。", rows.Count),
                _ => Loc.Lf("选中的 {0} 个文件现在都不能转换（列表里已逐条标注原因）。", rows.Count),
            };

        return (head, failed);
    }

    public static (long Orig, long Proj, int SavedPct, int Risky) ReencodeTotals(IReadOnlyList<RowCheck> rows)
    {
        var ok = rows.Where(r => r.IsEnqueueable).ToList();
        var orig = ok.Sum(r => r.OriginalBytes);
        var proj = ok.Sum(r => r.ProjectedBytes);
        // Savings are clamped at zero, so a batch that grows reports 0% rather than a negative
        // figure.
        var savedBytes = Math.Max(0L, orig - proj);
        var savedPct = orig > 0 ? (int)Math.Round(savedBytes * 100.0 / orig) : 0;
        return (orig, proj, savedPct, ok.Count(r => r.IsRisky));
    }

    // ----- the «已加入队列» message, shared by both modes ---------------------------------

    /// <summary>
    /// <paramref name="singleName"/> is the file to name by <i>name</i> when exactly one file was
    /// queued and none were skipped.
    /// </summary>
    public static string EnqueuedMessage(ConvertMode mode, int enqueued, int skipped, string? singleName)
    {
        // A single name is used only for exactly one queued file and no skips; otherwise the count
        // is shown even when a name is passed.
        if (singleName is not null && enqueued == 1 && skipped == 0)
            return Loc.Lf("已加入队列：{0}", singleName);
        if (skipped == 0)
            return Loc.Lf("已加入队列（{0} 个）", enqueued);
        return mode switch
        {
            ConvertMode.Remux => Loc.Lf("已加入队列（{0} 个）· 跳过 {1} 个不兼容", enqueued, skipped),
            _ => Loc.Lf("已加入队列（{0} 个）· 跳过 {1} 个", enqueued, skipped),
        };
    }
}
