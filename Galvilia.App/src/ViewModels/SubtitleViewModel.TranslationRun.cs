/*
 * Translates the whole subtitle document, or only a selected set of cues, and writes the results
 * back into the document. The run builds a request from the current provider settings, returns
 * early on an empty target, and makes sure the local model is downloaded when the request needs
 * it. It then stores a fresh cancellation source, switches the view into a progress state and
 * hands the cues to a runner. After the run, FinishTranslation always comes before anything else:
 * on success the translations are applied, logged and reported, while on an exception nothing is
 * applied and an error notice is shown instead.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.App.Views;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.App.ViewModels
{
    public partial class SubtitleViewModel : LocalizedObservable
    {
        private async Task RunTranslationAsync(TranslationSelection? selection)
        {
            // The provider, target language, credentials and script mode are read once here, and
            // this request is what the runner and the log use.
            var request = new TranslationRequest(TranslationProvider, TargetLanguageName,
                LoadCredentials(TranslationProvider), ScriptMode);
            // The full cue list is copied even when there is a selection, because both the model
            // check and RunSelectedAsync receive the whole list.
            var cues = doc.Cues.ToList();
            // A null selection means every cue is a target.
            var targetCues = selection?.Cues ?? cues;
            // An empty document or empty selection returns before any progress or notice state
            // changes.
            if (targetCues.Count == 0)
            {
                return;
            }

            // HY-MT2 runs on the local model. If it isn't downloaded yet, fetch it first and
            // start this same translation once the download finishes. Cancel leaves the
            // subtitles untouched and nothing has started yet.
            if (NeedsHyMT2Model(request, cues)
                && !LocalModelDownloadWindow.EnsureReady(
                    OwnerWindow, [LocalModelId.HyMT2],
                    () => Loc.L("Hy-MT2 离线翻译要先下载翻译模型，下完自动开始翻译。")))
            {
                AppLog.Write("translation", "hymt2 model not downloaded; translation not started");
                return;
            }

            var cts = new CancellationTokenSource();
            // Keeping the source in translationCts lets other code cancel this run, and the same
            // instance is later passed to FinishTranslation.
            translationCts = cts;
            IsTranslating = true;
            ProgressIndeterminate = true;
            ProgressValue = 0;
            ShowProgressText(LocText.L("准备中…"));
            ClearNotice();

            // The first report switches the bar from indeterminate to a fraction, and a Total of
            // zero or less keeps the preparing text.
            var progress = new Progress<TranslationProgress>(p =>
            {
                ProgressIndeterminate = false;
                ProgressValue = p.Fraction;
                ShowProgressText(p.Total <= 0
                    ? LocText.L("准备中…")
                    : LocText.L("正在翻译本地模型分片……"));
            });
            var runner = new SubtitleTranslationRunner(Translator, new DeepLDocumentTranslator(Endpoints)
            {
                Log = m => AppLog.Write("translation", m),
            })
            {
                Log = m => AppLog.Write("translation", m),
            };

            AppLog.Write("translation",
                $"start {TranslationProviders.Key(request.Provider)} -> '{request.TargetLanguageName}' "
                + $"({targetCues.Count} cues"
                + (selection is null ? "" : $" selected of {cues.Count}, {selection.RunStarts.Count} run(s)")
                + $", mode {request.ScriptMode}, model '{request.Credentials.Model}', "
                + $"baseUrl '{request.Credentials.BaseUrl}')");

            TranslationRunResult result;
            try
            {
                result = selection is null
                    ? await runner.RunAsync(targetCues, request, progress, cts.Token)
                    : await runner.RunSelectedAsync(cues, selection, request, progress, cts.Token);
            }
            catch (Exception ex)
            {
                AppLog.Write("translation", "unexpected failure: " + ex);
                FinishTranslation(cts);
                SetNotice(NoticeKind.Error,
                    Scoped(selection, LocText.L("翻译中途出错了，已翻好的部分没有写回，请再试一次。")),
                    LocText.Fixed(ex.Message));
                return;
            }

            FinishTranslation(cts);
            // The returned counts separate applied cues from those skipped because they were
            // edited or deleted while the run was going.
            var apply = doc.ApplyTranslations(result.Translated);
            AppLog.Write("translation",
                $"done{(selection is null ? "" : " (selected)")}: {result.Translated.Count} translated, "
                + $"applied {apply.Applied}, skipped (edited) {apply.SkippedChanged}, "
                + $"skipped (deleted) {apply.SkippedMissing}, "
                + $"failed {result.FailedCount}, requests {result.Requests}, "
                + $"cache hits {result.CacheHits}, document api {result.UsedDocumentApi}, "
                + $"topped up {result.ToppedUp}, cancelled {result.Cancelled}, "
                + $"script {result.ScriptConversion?.ToString() ?? "-"}, "
                + $"error {result.LastError?.Kind.ToString() ?? "-"} {result.LastError?.StatusCode}");
            ReportTranslation(result, apply, targetCues.Count, selection);
        }
    }

    /// <summary>
    /// Options flagged with IsHeader act as group labels, and IsSupported defaults to true.
    /// </summary>
    public sealed record LanguageOption(string Value, string Label,
        bool IsHeader = false, bool IsSupported = true);
}
