/*
 * A list-row view model for one media file. The path and file name are fixed at construction. The
 * probe result or probe error, thumbnail, badges, skip flag and focus flag are set later through
 * observable properties. IsProbing and SubtitleLine are computed from Info and ProbeError, so the
 * attributes on those two fields raise change notifications for both.
 */
using Galvilia.App.Localization;
using Galvilia.Core.Convert;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galvilia.App.ViewModels;

public partial class MediaItemViewModel : LocalizedObservable
{
    public MediaItemViewModel(string path)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        // Badges start as an empty list, so bindings read no items rather than null before any
        // verdict is assigned.
        badges = [];
    }

    public string Path { get; }

    public string FileName { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubtitleLine), nameof(IsProbing))]
    private MediaInfo? info;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubtitleLine), nameof(IsProbing))]
    private string? probeError;

    /// <summary>行图标——视觉强的文件（图片 / 影音）是它自己的缩小图。</summary>
    [ObservableProperty]
    private ImageSource? thumbnail;

    /// <summary>判定条：这一行「能不能转、会按什么转」。</summary>
    [ObservableProperty]
    private IReadOnlyList<RowBadge> badges;

    /// <summary>在队列里 ☐ 掉——这一次不转。</summary>
    [ObservableProperty]
    private bool isSkipped;

    /// <summary>键盘焦点就在这一行。通知——一行本身在虚拟化里换得手、
    ///  状态面板不压物理键盘焦点就没有<i>当前文件</i>可指。</summary>
    [ObservableProperty]
    private bool isFocused;

    /// <summary>既没读出、也没读失败——还在读取中。</summary>
    public bool IsProbing => Info is null && ProbeError is null;

    /// <summary>副标题——读出来就是「时长 · 格式 · 分辨率」，读不出就标「读不出」；
    /// 读取中就显示「读取中…」。</summary>
    public string SubtitleLine
    {
        get
        {
            // Upper-cased extension without its dot, e.g. "clip.mp4" gives "MP4"; it prefixes
            // every variant of the line.
            var fmt = System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
            // The error is checked before Info, so a recorded error wins even when Info is also
            // set.
            if (ProbeError is not null) return Loc.Lf("{0} · 读不出", fmt);
            if (Info is not { } info) return Loc.Lf("{0} · 读取中…", fmt);
            // A file with no primary video stream is labelled as audio in place of a resolution.
            var dim = info.PrimaryVideo is { } v ? $"{v.Width}×{v.Height}" : Loc.L("音频");
            return $"{Format.Duration(info.DurationSeconds)} · {fmt} · {dim}";
        }
    }

    public override string ToString() => FileName;
}
