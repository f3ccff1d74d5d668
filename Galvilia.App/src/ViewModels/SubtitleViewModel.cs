/*
 * Backs the subtitle-making page: it holds one SubtitleDocument plus UI settings, and exposes
 * bindable state for the loaded video, cue rows, editor fields, notices, preview controls, command
 * tabs, appearance and translation progress. The [ObservableProperty] fields become generated
 * notifying properties, and the read-only properties below compute localized display strings from
 * them and from the document. Localized texts that must survive a language switch are kept as
 * LocText and re-rendered in OnLanguageChanged. Vertical-position dragging needs
 * BeginPositionDrag, then any number of DragPosition calls, then EndPositionDrag.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core.Convert;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Microsoft.Win32;

namespace Galvilia.App.ViewModels;

/// <summary>
/// 「做字幕」那个页用的界面逻辑：读 SRT、加载视频、编辑、导出。
/// </summary>
public partial class SubtitleViewModel : LocalizedObservable
{
    /// <summary>
    /// Source of cues, file name, sort column and direction, and filter counts; the summaries,
    /// headers and CountText all read it directly.
    /// </summary>
    private readonly SubtitleDocument doc;
    /// <summary>
    /// Only its Density is read here, to name the other layout in DensityToolTip.
    /// </summary>
    private readonly SubtitleUiStore uiStore;
    private FfmpegPaths? paths;
    /// <summary>
    /// Maps each cue's Guid to its row view model; not readonly, so the whole map can be swapped
    /// for a new one.
    /// </summary>
    private Dictionary<Guid, CueRowViewModel> rowIndex = new();
    private double availableListWidth = 1024;
    private bool syncingSelection;
    private Guid? draftCueId;

    /// <summary>插入字幕的视频路径；没插入时是 null。</summary>
    [ObservableProperty]
    private string? videoPath;

    /// <summary>视频的媒体信息；没插入视频，或者还在读的时候是 null。</summary>
    [ObservableProperty]
    private MediaInfo? video;

    /// <summary>读视频信息中。</summary>
    [ObservableProperty]
    private bool isProbingVideo;

    /// <summary>字幕行。</summary>
    [ObservableProperty]
    private ObservableCollection<CueRowViewModel>? rows;

    /// <summary>
    /// When this is All, CountText is empty; any other filter shows shown/total counts.
    /// </summary>
    [ObservableProperty]
    private CueFilter filter = CueFilter.All;

    /// <summary>
    /// Starts from the metrics for density index 0.
    /// </summary>
    [ObservableProperty]
    private SubtitleLayoutMetrics metrics = SubtitleLayoutDensities.Metrics(0);

    /// <summary>
    /// Thickness order is left, top, right, bottom, so rows get 10 on the left, 8 on the right and
    /// 7 above and below.
    /// </summary>
    [ObservableProperty]
    private Thickness rowPadding = new(10, 7, 8, 7);

    /// <summary>
    /// Drives ShowEditor, which needs exactly one selected row, and EditorPlaceholder, which says
    /// whether nothing or several rows are selected.
    /// </summary>
    [ObservableProperty]
    private int selectionCount;

    [ObservableProperty]
    private string? editStart;

    [ObservableProperty]
    private string? editEnd;

    [ObservableProperty]
    private string? editText;

    [ObservableProperty]
    private string? editTranslated;

    [ObservableProperty]
    private string? noticeText;

    [ObservableProperty]
    private string? noticeDetail;

    [ObservableProperty]
    private NoticeKind noticeKind = NoticeKind.Info;

    /// <summary>专注模式：盖住本页，只剩视频和一栏控制。</summary>
    [ObservableProperty]
    private bool isFocusMode;

    /// <summary>
    /// Shown by default; OverlayToolTip states that hiding it affects only the preview, not export.
    /// </summary>
    [ObservableProperty]
    private bool isOverlayVisible = true;

    /// <summary>画面是不是浮到独立窗口里去了。</summary>
    [ObservableProperty]
    private bool isDetached;

    /// <summary>预览放大到占满整个窗口。</summary>
    [ObservableProperty]
    private bool isFullScreen;

    /// <summary>「做字幕」是不是当前在显示的那只页签。</summary>
    [ObservableProperty]
    private bool isActiveTab;

    /// <summary>预览画面转了几度：0、90、180、270。</summary>
    [ObservableProperty]
    private int previewRotation;

    /// <summary>预览画面跑几倍速。缺省 <c>1</c>。</summary>
    [ObservableProperty]
    private double previewSpeed = 1.0;

    /// <summary>预览齿轮菜单开着的时候，旁边摊开那一排选择。</summary>
    [ObservableProperty]
    private bool isPreviewSettingsOpen;

    /// <summary>
    /// 当前开着哪一类命令按钮。默认 <c>Edit</c>。
    /// </summary>
    [ObservableProperty]
    private SubtitleCommandCategory commandCategory;

    /// <summary>
    /// 命令子栏折起来了：记住现在开着的是哪一类，只把下面那一行藏掉。
    /// </summary>
    [ObservableProperty]
    private bool commandStripCollapsed;

    /// <summary>导出用哪一行显示。</summary>
    [ObservableProperty]
    private SubtitleExportMode displayMode = SubtitleExportMode.Bilingual;

    /// <summary>字号。</summary>
    [ObservableProperty]
    private double fontSize = SubtitleAppearance.FontSizeDefault;

    /// <summary>断句区离底边占画面高度的比例。</summary>
    [ObservableProperty]
    private double verticalPosition = SubtitleAppearance.PositionDefault;

    /// <summary>
    /// A null font still yields an Appearance with key "bundled", while FontSummary shows the
    /// reinstall message and StyleSummary shows "?".
    /// </summary>
    [ObservableProperty]
    private SubtitleFontOption? font;

    /// <summary>
    /// Default emphasis style for new pages.
    /// </summary>
    [ObservableProperty]
    private SubtitleEmphasisStyle emphasis = SubtitleEmphasisStyle.WhiteShadow;

    /// <summary>拖定位轴时开头那一刻的值；松开以后就丢掉。</summary>
    private double? dragAnchor;

    /// <summary>工具行右边那只「打开队列」按钮按下去了没有。</summary>
    [ObservableProperty]
    private bool showOpenQueue;

    /// <summary>容差输入框里的文字。</summary>
    [ObservableProperty]
    private string thresholdText;

    /// <summary>最近一次导出的文件。</summary>
    [ObservableProperty]
    private string? lastExportedPath;

    /// <summary>
    /// Keeps the untranslated notice pair so OnLanguageChanged can render it again in the new
    /// language; while null, a language switch leaves the notice strings as they are.
    /// </summary>
    private (LocText Text, LocText Detail)? noticeTexts;

    /// <summary>
    /// Marker value for the language choice that means a user-typed custom language.
    /// </summary>
    private const string CustomLanguageValue = "__custom__";

    private readonly ITranslationCredentialStore credentialStore;
    private SubtitleTranslator? translator;
    private CancellationTokenSource? translationCts;

    [ObservableProperty]
    private TranslationProviderId translationProvider;

    [ObservableProperty]
    private IReadOnlyList<LanguageOption>? languageOptions;

    [ObservableProperty]
    private string? selectedLanguageValue;

    [ObservableProperty]
    private string? customLanguage;

    [ObservableProperty]
    private ChineseScriptConversion.Mode scriptMode;

    [ObservableProperty]
    private bool isTranslating;

    [ObservableProperty]
    private bool progressIndeterminate;

    [ObservableProperty]
    private double progressValue;

    [ObservableProperty]
    private string? progressText;

    [ObservableProperty]
    private string? credentialSummary;

    [ObservableProperty]
    private bool hasCredentials;

    /// <summary>
    /// Untranslated source of ProgressText, kept for the same re-render on language change as
    /// noticeTexts.
    /// </summary>
    private LocText? progressSource;

    /// <summary>
    /// Rebuilds everything here whose text depends on the UI language: credential summary, language
    /// list, and the stored notice and progress texts, converted to strings through LocText's
    /// explicit conversion.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        RefreshCredentialSummary();
        RebuildLanguageOptions();
        if (noticeTexts is { } texts)
        {
            NoticeText = (string)texts.Text;
            NoticeDetail = (string)texts.Detail;
        }
        if (progressSource is not null)
            ProgressText = (string)progressSource;
    }

    /// <summary>
    /// File-dialog filter syntax: pairs of "label|patterns", with patterns separated by semicolons;
    /// L() localizes the whole string.
    /// </summary>
    public static string MediaFilter =>
        "视频文件|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.webm;*.ts;*.m2ts;*.flv;*.wmv;*.mpg;*.mpeg;*.3gp|所有文件|*.*".L();

    public static string SrtFilter => "SRT 字幕|*.srt|所有文件|*.*".L();

    /// <summary>
    /// Depends only on the path, so it is already true while the video is still being probed or
    /// when probing failed.
    /// </summary>
    public bool HasVideo => VideoPath is not null;
    public string VideoFileName => Path.GetFileName(VideoPath ?? "");

    /// <summary>
    /// With no media info there are three cases: probing shows "读取中…", a set path shows that info
    /// could not be read, and no path gives "". With info, the duration is appended to either "W×H
    /// · " (for example "1920×1080 · ") or the audio prefix, because + binds tighter than the
    /// conditional.
    /// </summary>
    public string VideoShortLine => Video is not { } v
        ? (IsProbingVideo ? "读取中…".L() : HasVideo ? "读不出媒体信息".L() : "")
        : (v.PrimaryVideo is { } s ? $"{s.Width}×{s.Height} · " : "音频 · ".L())
        + Format.Duration(v.DurationSeconds);

    public string VideoDetailLine => Video is { } v
        ? MediaInfoText.Simple(v)
        : "";

    public bool HasCues => doc.HasCues;
    public string SourceFileName => doc.SourceFileName ?? "";
    /// <summary>
    /// Empty when the document has no cues; otherwise file name and cue count, for example "a.srt ·
    /// 120 条".
    /// </summary>
    public string CuesSummary => HasCues ? "{0} · {1} 条".Lf(SourceFileName, doc.Cues.Count) : "";

    /// <summary>绑定 ItemsSource 用。</summary>
    public IReadOnlyList<CueRowViewModel>? RowList => Rows;

    /// <summary>
    /// FilterCounts yields (shown, total), so a filter showing 12 of 40 cues reads "显示 12 / 40 行
    /// …", which also reminds the user that export still uses every row.
    /// </summary>
    public string CountText
    {
        get
        {
            var (shown, total) = doc.FilterCounts;
            return Filter == CueFilter.All ? "" : "显示 {0} / {1} 行 · 导出仍然用全部行".Lf(shown, total);
        }
    }

    public IReadOnlyList<Choice<CueFilter>> Filters { get; }

    public string TimeHeader => "起止时间".L() + Indicator(CueSortColumn.Time);
    public string CharsHeader => "字符数".L() + Indicator(CueSortColumn.CharCount);
    public string CpsHeader => "字符/秒".L() + Indicator(CueSortColumn.CharsPerSecond);

    /// <summary>
    /// Only the column the document is sorted by gets a marker: " ▲" ascending, " ▼" descending. A
    /// descending time sort makes TimeHeader "起止时间 ▼".
    /// </summary>
    private string Indicator(CueSortColumn c) =>
        doc.SortColumn != c ? "" : doc.SortAscending ? " ▲" : " ▼";

    public bool TimeSortActive => doc.SortColumn == CueSortColumn.Time;
    public bool CharsSortActive => doc.SortColumn == CueSortColumn.CharCount;
    public bool CpsSortActive => doc.SortColumn == CueSortColumn.CharsPerSecond;

    public ColumnLayout Columns { get; }

    /// <summary>
    /// Names the layout that SubtitleLayoutDensities.Other returns for the stored density, that is,
    /// the one the toggle would switch to.
    /// </summary>
    public string DensityToolTip =>
        "切换到「{0}」布局".Lf(SubtitleLayoutDensities.DisplayName(SubtitleLayoutDensities.Other(uiStore.Density)));

    public bool ShowEditor => SelectionCount == 1 && HasCues;

    /// <summary>
    /// Three placeholder texts: no cues imported yet, cues loaded with nothing selected, or several
    /// rows selected, with the count.
    /// </summary>
    public string EditorPlaceholder => HasCues
        ? (SelectionCount == 0 ? "在右侧点选一行字幕开始编辑".L() : "已选中 {0} 条\n只选一行时可以在这里编辑".Lf(SelectionCount))
        : "导入字幕后，在右侧点选一行开始编辑".L();

    public bool HasNoticeDetail => !string.IsNullOrWhiteSpace(NoticeDetail);

    public string DetachToolTip => IsDetached ? "画面回到页面里（Esc）".L() : "在独立窗口里显示画面".L();
    public string DetachText => IsDetached ? "收起".L() : "预览窗".L();
    public string FocusText => IsFocusMode ? "退出专注".L() : "专注".L();

    public string OverlayToolTip => IsOverlayVisible
        ? "隐藏预览里的字幕（不影响导出）".L()
        : "显示预览里的字幕".L();

    public IReadOnlyList<PreviewChoice> RotationChoices { get; }

    public IReadOnlyList<PreviewChoice> SpeedChoices { get; }

    public string UndoToolTip => "Ctrl+Z";
    public string RedoToolTip => "Ctrl+Y / Ctrl+Shift+Z";

    /// <summary>
    /// A tab counts as open only when its category is current and the strip is not collapsed, so
    /// collapsing hides all three while CommandCategory keeps its value.
    /// </summary>
    public bool IsEditTabOpen => CommandCategory == SubtitleCommandCategory.Edit && !CommandStripCollapsed;
    public bool IsTimelineTabOpen => CommandCategory == SubtitleCommandCategory.Timeline && !CommandStripCollapsed;
    public bool IsStyleTabOpen => CommandCategory == SubtitleCommandCategory.Style && !CommandStripCollapsed;

    /// <summary>
    /// Null while the tab is closed, so a closed tab shows no tooltip.
    /// </summary>
    public string? EditTabToolTip => IsEditTabOpen ? "再点一下收起".L() : null;
    public string? TimelineTabToolTip => IsTimelineTabOpen ? "再点一下收起".L() : null;
    public string? StyleTabToolTip => IsStyleTabOpen ? "再点一下收起".L() : null;

    public IReadOnlyList<Choice<SubtitleExportMode>> DisplayModes { get; }
    public IReadOnlyList<Choice<SubtitleEmphasisStyle>> EmphasisChoices { get; }

    /// <summary>内置字体永远在列表里，没有内置字体说明安装包坏了。</summary>
    public IReadOnlyList<SubtitleFontOption> FontOptions { get; }

    public bool HasFonts => FontOptions.Count > 0;
    /// <summary>
    /// Rounds with Math.Round's default midpoint rule, so 23.6 shows "24" and 22.5 shows "22".
    /// </summary>
    public string FontSizeText => ((int)Math.Round(FontSize)).ToString();
    /// <summary>
    /// The fraction is shown as a whole percentage: 0.12 becomes "离底边 12%".
    /// </summary>
    public string PositionText => "离底边 {0}%".Lf((int)Math.Round(VerticalPosition * 100));
    public string FontSummary => Font?.Summary ?? "找不到内置字体，请重新安装 Galvilia。".L();
    public string EmphasisSummary => SubtitleEmphasisStyles.Summary(Emphasis);
    public static string DisplayModeToolTip => "选择画面上显示哪几行文字".L();

    /// <summary>
    /// Recomputed from all cues and the current font on every read, which is why
    /// NotifyKoreanWarning raises both dependent names by hand.
    /// </summary>
    public string? KoreanWarning => SubtitleFontCatalog.KoreanWarning(doc.Cues, Font);
    public bool HasKoreanWarning => KoreanWarning is not null;

    /// <summary>
    /// Builds a new snapshot on each read, clamping font size and position so out-of-range UI
    /// values never leave this object.
    /// </summary>
    public SubtitleAppearance Appearance => new()
    {
        FontKey = Font?.Key ?? "bundled",
        Emphasis = Emphasis,
        FontSize = SubtitleAppearance.ClampFontSize(FontSize),
        VerticalPosition = SubtitleAppearance.ClampPosition(VerticalPosition),
        DisplayMode = DisplayMode,
    };

    public string StyleSummary =>
        "{0} · {1} · {2} · 字号 {3} · {4}".Lf(
            SubtitleExportModes.DisplayName(DisplayMode),
            Font?.DisplayName ?? "?",
            SubtitleEmphasisStyles.DisplayName(Emphasis),
            FontSizeText, PositionText);

    public event Action? AppearanceChanged;

    private void NotifyKoreanWarning()
    {
        OnPropertyChanged(nameof(KoreanWarning));
        OnPropertyChanged(nameof(HasKoreanWarning));
    }

    /// <summary>按下去开头抓住这一刻，拖的时候每次在抓住的基础上加一个增量。</summary>
    public void BeginPositionDrag() => dragAnchor = VerticalPosition;

    /// <summary>
    /// Sets the position from the anchor each time instead of adding to the last value: with anchor
    /// 0.10, deltas 0.05 then 0.08 give 0.15 then 0.18, not 0.23. Calls outside a drag are ignored.
    /// </summary>
    public void DragPosition(double deltaFraction)
    {
        if (dragAnchor is { } anchor) VerticalPosition = SubtitleAppearance.ClampPosition(anchor + deltaFraction);
    }

    /// <summary>
    /// Clearing the anchor makes later DragPosition calls do nothing until the next
    /// BeginPositionDrag.
    /// </summary>
    public void EndPositionDrag() => dragAnchor = null;
}
