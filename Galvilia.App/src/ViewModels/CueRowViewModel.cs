/*
 * Shows one subtitle cue as a table row, with display text taken from the cue and its document.
 * The constructor and later refreshes go through Update, which copies the cue's times, text,
 * translation, counts and mark into observable properties. UpdateDerived can be called alone to
 * refresh only the values that depend on the cue's position in the document. AutomationName and
 * the two mark labels are computed, so they are re-raised by hand.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.ViewModels;

/// <summary>转换页视图模型（加载、操作、编码候选等）。</summary>
public partial class ConvertViewModel : LocalizedObservable
{
}

/// <summary>字幕表格一行，暴露对视图的纯数据（不含编辑控件）。</summary>
public sealed partial class CueRowViewModel : LocalizedObservable
{
    public CueRowViewModel(SubtitleCue cue, int number, SubtitleDocument doc)
    {
        // Id is set once and stays fixed, even if Update later passes in a different cue.
        Id = cue.Id;
        Cue = cue;
        Update(cue, number, doc);
    }

    public Guid Id { get; }
    public SubtitleCue Cue { get; private set; }

    [ObservableProperty] private int number;
    [ObservableProperty] private string timeText = "";
    [ObservableProperty] private string text = "";
    [ObservableProperty] private string? translated;
    [ObservableProperty] private bool hasTranslation;
    [ObservableProperty] private string charCountText = "";
    [ObservableProperty] private string cpsText = "";
    // 审镜：标记状态。变化时联动气泡文案（OnIsMarkedChanged）。
    [ObservableProperty] private bool isMarked;
    public string MarkToolTip => IsMarked ? Loc.L("取消标记") : Loc.L("标记这一行（导出 SRT 时序号会补两个 0，如 5 → 500）");
    public string MarkMenuText => IsMarked ? Loc.L("取消标记") : Loc.L("标记此行");
    // 分句提示。
    [ObservableProperty] private bool needsResplit;
    // 最后一行标识。
    [ObservableProperty] private bool isLast;

    /// <summary>用最新模型刷新本行。</summary>
    public void Update(SubtitleCue cue, int number, SubtitleDocument doc)
    {
        Cue = cue;
        Number = number;
        TimeText = CueTime.Format(cue.Start) + " → " + CueTime.Format(cue.End);
        Text = OneLine(cue.Text);
        // When there is no translation this stays null, so AutomationName leaves out that segment.
        Translated = cue.HasTranslation ? OneLine(cue.TranslatedText) : null;
        HasTranslation = cue.HasTranslation;
        CharCountText = doc.CharCount(cue).ToString();
        // One decimal place, so a rate of 12.345 shows as "12.3".
        CpsText = doc.CharsPerSecond(cue).ToString("0.0");
        IsMarked = cue.IsMarked;
        UpdateDerived(doc);
        // AutomationName is computed, not generated, so it needs its own change notice after the
        // fields above change.
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>刷新时序相关的"分句提示"与末行标识。</summary>
    public void UpdateDerived(SubtitleDocument doc)
    {
        NeedsResplit = doc.NeedsResplit(Cue);
        // An empty document gives false, and the check matches by Id rather than by reference.
        IsLast = doc.Cues.Count > 0 && doc.Cues[^1].Id == Id;
    }

    /// <summary>
    /// CRLF is replaced first so it becomes one space, not two, so "a\r\nb" becomes "a b".
    /// </summary>
    private static string OneLine(string s) => s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

    public string AutomationName =>
        $"{Number} | {TimeText} | {Text}" + (Translated != null ? $" | {Translated}" : "")
        + $" | {CharCountText} | {CpsText}" + (IsMarked ? Loc.L(" | 标记") : "");

    public override string ToString() => AutomationName;

    /// <summary>
    /// The generated setter calls this when IsMarked changes, so the labels that depend on it
    /// refresh too.
    /// </summary>
    partial void OnIsMarkedChanged(bool value)
    {
        OnPropertyChanged(nameof(MarkToolTip));
        OnPropertyChanged(nameof(MarkMenuText));
    }
}
