using System.IO;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;

namespace Galvilia.Core.Convert;

/// <summary>An immutable remux plan. Includes only stream references, format names, and localized
/// UI strings; does not run native tools or own file handles.</summary>
public sealed record RemuxPlan(string Container, string? BlockedReason,
    IReadOnlyList<StreamInfo> IncludedAudio, IReadOnlyList<StreamInfo> OutputStreams,
    bool IsRedundantSameContainerCopy, int DroppedSubtitleCount, string? SubtitleNotice,
    int DroppedOtherCount, string? OtherNotice, string? PlaybackNote)
{
    public bool IsCompatible => BlockedReason is null;

    /// <summary>Explicit per-stream maps, so container-owned attached_pic streams stay out.</summary>
    public IReadOnlyList<int> StreamIndices
    {
        get
        {
            return [.. OutputStreams.Select(s => s.Index)];
        }
    }
}

/// <summary>Pure, native-free planning. The planned output streams are the oracle:
/// validation compares the produced file against this plan.</summary>
public static class RemuxPlanner
{
    /// <summary>
    /// Policy All returns the caller's list as is and None returns an empty one. DefaultOnly takes
    /// the first track flagged default, else the first track, else nothing. Any other policy keeps
    /// every track whose Index is not in excluded, and a null set keeps all of them.
    /// </summary>
    public static IReadOnlyList<StreamInfo> IncludedAudio(IReadOnlyList<StreamInfo> tracks, RemuxAudioPolicy policy,
        IReadOnlySet<int>? excluded = null) => policy switch
        {
            RemuxAudioPolicy.All => tracks,
            RemuxAudioPolicy.DefaultOnly =>
                tracks.FirstOrDefault(t => t.IsDefault) is { } d ? new[] { d }
                    : (IReadOnlyList<StreamInfo>) (tracks.Count > 0 ? new[] { tracks[0] } : Array.Empty<StreamInfo>()),
            RemuxAudioPolicy.None => Array.Empty<StreamInfo>(),
            _ => [.. tracks.Where(t => excluded == null || !excluded.Contains(t.Index))],
        };

    /// <summary>The source container, normalized.</summary>
    public static string SourceContainer(string path) =>
        Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>Builds the plan. If the video codec or an included audio codec can
    /// never fit the container, or nothing is left to write, the plan is blocked
    /// with one clear message.</summary>
    public static RemuxPlan Plan(MediaInfo source, string container, RemuxAudioPolicy policy,
        IReadOnlySet<int>? excluded = null)
    {
        // Lowercased once here so the compatibility lookups and the same-container test against
        // SourceContainer compare in one case.
        container = container.ToLowerInvariant();
        var sourceAudio = source.AudioStreams.ToList();
        var included = IncludedAudio(sourceAudio, policy, excluded);
        var allSubtitles = source.Streams.Where(s => s.CodecType == "subtitle").ToList();
        var keptSubtitles = allSubtitles.Where(s => RemuxCompatibility.CanCopySubtitle(s.CodecName, container)).ToList();
        int droppedSubtitles = allSubtitles.Count - keptSubtitles.Count;
        string containerName = RemuxCompatibility.DisplayName(container);
        string? subtitleNotice = droppedSubtitles > 0
            ? Loc.Lf("{0} 不能原样保留 {1} 字幕，{2} 条字幕不会写入输出文件。", containerName,
                string.Join(Loc.L("、"), allSubtitles.Except(keptSubtitles).Select(s => RemuxCompatibility.CodecDisplay(s.CodecName)).Distinct()),
                droppedSubtitles)
            : null;
        var video = source.PrimaryVideo;
        // Compared by reference against the primary video, so any other video stream also counts
        // as dropped. Cover pictures, attachments and data streams end up here.
        int otherCount = source.Streams.Count(s => s != video && s.CodecType is not ("audio" or "subtitle"));
        string? otherNotice = otherCount > 0
            ? Loc.Lf("另有 {0} 条封面图 / 附件（如字体）/ 数据流不会写入输出文件。", otherCount)
            : null;
        // The order here is video, then included audio, then kept subtitles. Validation compares
        // the produced file index by index, so this order must match what the writer emits.
        var output = new List<StreamInfo>();
        if (video is not null) output.Add(video);
        output.AddRange(included);
        output.AddRange(keptSubtitles);

        string? reason = RemuxCompatibility.IncompatibilityReason(
            video?.CodecName, included.Select(a => a.CodecName), container);
        // Runs only when the codecs raised nothing. The message depends on whether audio existed
        // and was excluded, or the source had none at all.
        if (reason is null && video is null && included.Count == 0)
            reason = sourceAudio.Count > 0 ? Loc.L("这个文件没有视频画面，音轨又全部去掉了，没有可以输出的内容。") : Loc.L("没有可以输出的内容。");
        // The plan is flagged redundant only when it would reproduce the source exactly: the same
        // extension, every audio track, and nothing dropped. For example, an mkv with 2 audio
        // tracks, policy All and target "mkv" gives true.
        bool redundant = SourceContainer(source.Path) == container && included.Count == sourceAudio.Count
            && droppedSubtitles == 0 && otherCount == 0;
        return new RemuxPlan(container, reason, included, output, redundant, droppedSubtitles, subtitleNotice, otherCount, otherNotice,
            reason is null
                ? RemuxCompatibility.PlaybackNote(video?.CodecName, included.Select(a => a.CodecName), container)
                : null);
    }
}

/// <summary>Post-run validation: the produced file must contain exactly the planned
/// streams, in order, with the planned codecs (and the planned HEVC tag).</summary>
public static class RemuxValidation
{
    /// <summary>Returns null when valid, otherwise a reason string.</summary>
    public static string? Check(RemuxPlan plan, MediaInfo output)
    {
        var expected = plan.OutputStreams;
        // The count is checked first so the indexed loop below cannot run past the produced
        // streams.
        if (output.Streams.Count != expected.Count)
            return Loc.Lf("输出有 {0} 条流，应为 {1} 条", output.Streams.Count, expected.Count);

        for (int i = 0; i < expected.Count; i++)
        {
            var want = expected[i];
            var got = output.Streams[i];
            if (got.CodecType != want.CodecType || got.CodecName != want.CodecName)
                return Loc.Lf("输出第 {0} 条流是 {1}/{2}，应为源的 {3}/{4}",
                    i + 1, got.CodecType, got.CodecName, want.CodecType, want.CodecName);
            // The hvc1 tag is checked only for HEVC video in containers that need it, and a
            // missing tag fails as well.
            if (want.CodecType == "video" && want.CodecName == "hevc"
                && RemuxCompatibility.NeedsHvc1Tag(plan.Container) && got.CodecTag != "hvc1")
                return Loc.Lf("HEVC 视频的标签是 {0}，应为 hvc1（否则苹果设备无法解码）", got.CodecTag ?? Loc.L("(空)"));
        }

        return null;
    }
}
