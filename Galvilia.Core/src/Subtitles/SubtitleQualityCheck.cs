/*
 * Flags subtitle cues against fixed limits on duration, reading speed and length, and checks
 * whether each cue overlaps the one after it. Check combines all problems of a cue into one
 * CueIssue value per Id. Counts then expands those combined values per single issue for display,
 * and DisplayName and ThresholdNote supply the localized labels.
 */
using System;
using System.Collections.Generic;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// 字幕的质量检查。
/// </summary>
public static class SubtitleQualityCheck
{
    /// <summary>一条字幕最短停留的秒数。</summary>
    public const double MinimumDuration = 1.0;

    /// <summary>每秒最多能读的字数。</summary>
    public const int MaximumCharsPerSecond = 20;

    /// <summary>一条字幕最多的字数。</summary>
    public const int MaximumChars = 90;

    /// <summary>给界面用的问题名称。</summary>
    public static string DisplayName(CueIssue issue) => issue switch
    {
        CueIssue.Overlap => Localization.Loc.L("时间重叠"),
        CueIssue.TooShort => Localization.Loc.L("时长过短"),
        CueIssue.TooFast => Localization.Loc.L("语速过快"),
        CueIssue.TooLong => Localization.Loc.L("单条过长"),
        CueIssue.Invalid => Localization.Loc.L("时间倒置或空行"),
        _ => issue.ToString()
    };

    /// <summary>某一类问题用的是哪条阈值。</summary>
    public static string ThresholdNote(CueIssue issue) => issue switch
    {
        CueIssue.Overlap => Localization.Loc.L("跟下一条的时间叠在一起"),
        CueIssue.TooShort => Localization.Loc.Lf("短于 {0:0.0} 秒", MinimumDuration),
        CueIssue.TooFast => Localization.Loc.Lf("每秒超过 {0} 个字", MaximumCharsPerSecond),
        CueIssue.TooLong => Localization.Loc.Lf("单条超过 {0} 个字", MaximumChars),
        CueIssue.Invalid => Localization.Loc.L("结束时间不晚于开始时间，或正文是空的"),
        _ => ""
    };

    /// <summary>
    /// 逐条查出问题，只回有问题的条目。
    /// 查「重叠」的那一下，是跟下一条比。
    /// </summary>
    public static Dictionary<Guid, CueIssue> Check(IReadOnlyList<SubtitleCue> cues)
    {
        var issues = new Dictionary<Guid, CueIssue>();
        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            // Issues are OR-ed together, so one cue can carry several flags at once.
            var issue = CueIssue.None;
            if (cue.End <= cue.Start || string.IsNullOrWhiteSpace(cue.Text)) issue |= CueIssue.Invalid;

            // Length is counted even for invalid cues, so an empty-timed but overlong cue is both
            // Invalid and TooLong.
            var chars = CueText.Count(cue.Text);
            if (chars > MaximumChars) issue |= CueIssue.TooLong;

            if (cue.End > cue.Start)
            {
                var seconds = cue.End - cue.Start;
                // 区间不是反的，时长与语速才有意义。
                if (seconds < MinimumDuration) issue |= CueIssue.TooShort;
                // For example, 30 characters over 1.2 seconds is 25 per second, above 20, so the
                // cue is TooFast.
                if (chars / seconds > MaximumCharsPerSecond) issue |= CueIssue.TooFast;
            }

            // 一条字幕的结束晚于下一条的开始，就是两行字幕在叠。
            if (i + 1 < cues.Count && cue.End > cues[i + 1].Start) issue |= CueIssue.Overlap;

            // Keyed by Id: if two cues share an Id, the later one's flags replace the earlier
            // ones.
            if (issue != CueIssue.None) issues[cue.Id] = issue;
        }
        return issues;
    }

    /// <summary>各类问题的条数，界面上的计数用的。</summary>
    public static Dictionary<CueIssue, int> Counts(IReadOnlyDictionary<Guid, CueIssue> issues)
    {
        var counts = new Dictionary<CueIssue, int>();
        // Each flag in a combined value adds one to its own category; categories with no cues are
        // absent rather than zero.
        foreach (var issue in issues.Values)
            foreach (var single in All)
                if (issue.HasFlag(single)) counts[single] = counts.GetValueOrDefault(single) + 1;
        return counts;
    }

    /// <summary>
    /// None is left out because HasFlag(None) is true for every value and would count every entry.
    /// </summary>
    public static IReadOnlyList<CueIssue> All { get; } =
    [
        CueIssue.Overlap, CueIssue.TooShort, CueIssue.TooFast, CueIssue.TooLong, CueIssue.Invalid
    ];
}
