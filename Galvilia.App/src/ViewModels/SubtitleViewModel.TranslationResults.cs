/*
 * Turns the outcome of a translation run into one user notice, builds the expandable error detail,
 * and manages the cancellation token source of the running translation. ReportTranslation chooses
 * exactly one notice by checking, in order, script conversion, cancellation, total failure,
 * partial failure and success, and Scoped adds the selected-cue count when a selection was
 * translated. FinishTranslation, CancelTranslation and OnTranslationSourceChanged share the
 * translationCts field: cancelling only signals the source, and the source is disposed and cleared
 * only in FinishTranslation.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Galvilia.App.Localization;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Galvilia.App.Services;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Windows.Input;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel : LocalizedObservable
{
    // ---- translation ----

    private static LocText Scoped(TranslationSelection? selection, LocText message)
    {
        // A null selection means the whole document was translated, so the message is not
        // prefixed.
        if (selection is null)
        {
            return message;
        }
        return LocText.Lf("翻译选中 {0} 条：{1}", selection.Cues.Count, message);
    }

    private void ReportTranslation(TranslationRunResult result, SubtitleDocument.ApplyTranslationsResult applied, int total, TranslationSelection? selection)
    {
        // Counts cues edited or deleted while the run was in progress; for example, 2 changed and
        // 1 missing give a note about 3 cues not written back.
        int skipped = applied.SkippedChanged + applied.SkippedMissing;
        LocText skippedNote = skipped > 0
            ? LocText.Lf("；翻译期间改过 / 删掉的 {0} 条没有写回", skipped)
            : LocText.Fixed("");
        // The Ctrl+Z hint appears only when at least one translation was written back.
        LocText undoHint = applied.Applied > 0
            ? LocText.L("。改错了按 Ctrl+Z 撤销。")
            : LocText.L("。");

        // A script conversion is reported before cancellation or errors are checked, and always as
        // Info.
        if (result.ScriptConversion is { } direction)
        {
            SetNotice(NoticeKind.Info,
                Scoped(selection, LocText.Lf("{0}完成：{1} 条写进译文，不花钱{2}{3}",
                    LocText.Of(() => ChineseScriptConversion.Label(direction)), result.Translated.Count, skippedNote, undoHint)),
                null);
            return;
        }

        if (result.Cancelled)
        {
            SetNotice(NoticeKind.Info,
                Scoped(selection, LocText.Lf("已取消翻译：取消前已完成的 {0} 条写进了译文，其余保持原样{1}{2}",
                    result.Translated.Count, skippedNote, undoHint)),
                null);
            return;
        }

        // Nothing was translated, so the notice shows only the error message with no counts.
        if (result.ErrorMessage is not null && result.Translated.Count == 0)
        {
            SetNotice(NoticeKind.Error, Scoped(selection, result.ErrorMessage), ErrorDetail(result, TranslationProvider));
            return;
        }

        // The cache note is used only by the partial-failure and success notices below.
        LocText cacheNote = result.CacheHits > 0
            ? LocText.Lf("，其中 {0} 条直接用了缓存", result.CacheHits)
            : LocText.Fixed("");

        // Partial failure: the notice shows translated against total, for example 47/50, and says
        // a rerun fills only the failed lines.
        if (result.ErrorMessage is not null)
        {
            LocText message = selection is null
                ? LocText.Lf("翻译完成 {0}/{1} 条{2}；{3}。失败的行保持原样，再点一次「翻译全部」可以只补这些，已翻好的不再花钱{4}。",
                    result.Translated.Count, total, cacheNote, result.ErrorMessage, skippedNote)
                : Scoped(selection, LocText.Lf("完成 {0}/{1} 条{2}；{3}。失败的行保持原样，保持选中再点一次「翻译选中」可以只补这些，已翻好的不再花钱{4}。",
                    result.Translated.Count, total, cacheNote, result.ErrorMessage, skippedNote));
            SetNotice(NoticeKind.Error, message, ErrorDetail(result, TranslationProvider));
            return;
        }

        SetNotice(NoticeKind.Info,
            Scoped(selection, LocText.Lf("已翻译 {0} 条{1}{2}{3}", result.Translated.Count, cacheNote, skippedNote, undoHint)),
            null);
    }

    private static LocText? ErrorDetail(TranslationRunResult result, TranslationProviderId provider)
    {
        // Without an exception object, the run's plain ErrorDetail text is used, which may be
        // null.
        TranslationException? error = result.LastError;
        if (error is null)
        {
            return LocText.FixedOrNull(result.ErrorDetail);
        }

        // The detail lines are built inside the lambda, so the text is produced only when the
        // LocText is evaluated.
        return LocText.Of(() =>
        {
            var lines = new List<string>
            {
                Loc.Lf("类型：{0}", error.Kind),
            };
            // A status code of 0 means there is no code, and IsProviderCode decides which label is
            // shown.
            if (error.StatusCode != 0)
            {
                lines.Add((error.IsProviderCode ? Loc.L("服务商错误码：") : Loc.L("HTTP 状态码：")) + error.StatusCode.ToString());
            }
            // The quota or rate-limit hint appears only for providers that need an API key.
            if (error.IsQuotaOrRateLimit && TranslationProviders.RequiresApiKey(provider))
            {
                lines.Add(Loc.L("可能是额度用完或被限流：等一会、充值或换 Key 后再试"));
            }
            if (error.ServerMessage.Length > 0)
            {
                // Long server messages are cut to their first 600 characters plus an ellipsis.
                string serverMessage = error.ServerMessage.Length > 600
                    ? error.ServerMessage.Substring(0, 600) + "…"
                    : error.ServerMessage;
                lines.Add(Loc.L("服务商返回：") + serverMessage);
            }
            lines.Add(Loc.L("日志文件夹：") + AppPaths.LogDir);
            return string.Join("\n", lines);
        });
    }

    private void FinishTranslation(CancellationTokenSource cts)
    {
        // If a different source now occupies the field, this finish must not reset that run's
        // state or dispose its source.
        if (!ReferenceEquals(translationCts, cts))
        {
            return;
        }
        // The field is cleared before Dispose, so CancelTranslation reads null and never reaches a
        // disposed source.
        translationCts = null;
        cts.Dispose();
        IsTranslating = false;
        ProgressIndeterminate = false;
        ShowProgressText(LocText.Fixed(""));
    }

    [RelayCommand]
    private void CancelTranslation()
    {
        // Reads the field once into a local, so the null check and Cancel act on the same
        // instance.
        CancellationTokenSource? cts = translationCts;
        if (cts is null)
        {
            return;
        }
        ShowProgressText(LocText.L("正在取消…"));
        AppLog.Write("translation", "cancel requested");
        // Only signals cancellation, and the cleanup happens later in FinishTranslation.
        cts.Cancel();
    }

    private void OnTranslationSourceChanged()
    {
        // When the source changes, any running translation is cancelled and the translator cache
        // is emptied.
        translationCts?.Cancel();
        translator?.ClearCache();
    }
}
