/*
 * Turns a TimelineFixResult into one info notice, choosing the wording from its changed and
 * skipped counts. This part also declares LocalizedObservable as the base of the whole partial
 * class.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.App.Services;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using SubtitleCue = Galvilia.Core.Subtitles.SubtitleCue;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel : LocalizedObservable
{
    private void ReportTimelineFix(TimelineFixResult r)
    {
        // The branch order matters. A no-op comes first, then nothing changed but some rows
        // skipped, then everything fixed. For example, Changed=3 and Skipped=2 falls through to
        // the mixed message.
        if (r.IsNoOp)
            SetNotice(NoticeKind.Info, LocText.L("没有需要调整的字幕。"));
        else if (r.Changed == 0)
            SetNotice(NoticeKind.Info, LocText.Lf("有 {0} 行重叠太多，无法自动调整，请手动修改。", r.Skipped));
        else if (r.Skipped == 0)
            SetNotice(NoticeKind.Info, LocText.Lf("已调整 {0} 行的结束时间。改错了按 Ctrl+Z 撤销。", r.Changed));
        else
            SetNotice(NoticeKind.Info,
                LocText.Lf("已调整 {0} 行；另有 {1} 行重叠太多，无法自动调整，请手动修改。", r.Changed, r.Skipped));
    }
}
