using System.IO;
using Galvilia.App.Localization;
using Galvilia.App.Services;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Localization;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using CommunityToolkit.Mvvm.Input;

namespace Galvilia.App.ViewModels;

public partial class SubtitleViewModel : LocalizedObservable
{
    private static readonly TranslationEndpoints Endpoints =
        TranslationEndpoints.Default with { BreezeWhisper = BreezeWhisperService.CreateClient };

    private PreviewChoice RotationChoice(int r) => new PreviewChoice(r, $"{r}°", c => PickPreviewChoice(RotationChoices, c, () => PreviewRotation = (int)c.Value));
    private PreviewChoice SpeedChoice(double v) => new PreviewChoice(v, PreviewTransform.SpeedLabel(v), c => PickPreviewChoice(SpeedChoices, c, () => PreviewSpeed = c.Value));

    [RelayCommand]
    private async Task GenerateSubtitlesAsync()
    {
        try
        {
            if (!HasVideo)
                return;
            // The path is captured before the await so ApplyRecognized can compare it with
            // whatever video is open when recognition finishes.
            var video = VideoPath;
            var request = doc.RecognitionRequest(VideoPath);
            Generating = true;
            SetNotice(Loc.L("正在生成字幕…"));
            var command = new RecognizeSubtitles(BreezeWhisperService.Configuration)
            {
                Request = request,
                Progress = new Progress<RecognitionProgress>(p =>
                    ProgressValue = p.Total > 0 ? p.Completed / (double)p.Total : 0)
            };
            var cues = await command.RunAsync();
            ApplyRecognized(cues, command.Summary, LocText.L("已用 BreezeWhisper 生成字幕 · "));

            // Generation takes a while; never apply its result to a file the
            // user has since changed.
            void ApplyRecognized(IReadOnlyList<SrtCue> cues, LocText summary, LocText prefix)
            {
                // A case-insensitive comparison treats paths differing only in letter case as the
                // same video.
                if (!string.Equals(VideoPath, video, StringComparison.OrdinalIgnoreCase))
                    return;
                doc.ImportRecognized(cues, $"{Path.GetFileNameWithoutExtension(video)}.srt");
                Filter = CueFilter.None;
                AppLog.Write("subtitles", $"recognized {video}: {cues.Count} cues, segmentation {RecognitionSegmentations.Key(RecognitionSegmentations.Current)} ({summary})");
                SetNotice(NoticeKind.Info, prefix + summary, null);
            }
        }
        catch (InvalidOperationException ex)
        {
            AppLog.Write("subtitles", $"generate failed: {ex.Message}");
            SetNotice(AppLog.AppendLogNote(ex.Message));
        }
        catch (Exception ex)
        {
            AppLog.WriteException("subtitles", ex);
            SetNotice(Loc.L("界面异常，已记录日志"));
        }
        finally
        {
            Generating = false;
        }
    }

    private async Task TranslateCueViewsAsync(TranslationSelection selection)
    {
        CancellationTokenSource? cts = null;
        try
        {
            IReadOnlyList<SubtitleCue> cues = doc.Cues;
            if (cues.Count == 0)
                return;
            cts = new CancellationTokenSource();
            translationCts = cts;
            Translating = true;
            SetNotice(Loc.L("正在翻译…"));
            var run = new RunTranslation(Provider());
            var result = await run.Handle(new TranslationParams(
                Cues: cues,
                Targets: Languages.TranslationCodes(TargetLanguage),
                Selection: selection,
                FilterWhenSourceMatches: selection == TranslationSelection.AllUnedited,
                Progress: new Progress<TranslationProgress>(p =>
                {
                    // Progress callbacks are posted back to the UI thread and can arrive after a
                    // newer run has replaced translationCts; only the run that still owns the
                    // token may touch the shared progress state.
                    if (!ReferenceEquals(translationCts, cts))
                        return; // a displaced run
                    ProgressIndeterminate = p.Done is null;
                    // A determinate bar needs a done count and a positive total; for example 30 of
                    // 120 done gives 0.25, and a zero total gives 0 instead of dividing by zero.
                    ProgressValue = p.Done is { } done && p.Total > 0 ? (double)done / p.Total : 0;
                    ShowProgressText(p.Done is { } n
                        ? LocText.Fixed($"{n}/{p.Total} · {p.Phase}")
                        : LocText.Lf("共 {0} 条 · {1}", p.Total, p.Phase));
                }),
                Cancellation: cts.Token));
            // The progress display is cleared before the summary notice replaces the running text.
            ProgressIndeterminate = false;
            ProgressValue = 0;
            ProgressText = "";
            // The document's translation language is recorded only when at least one cue
            // translated.
            if (result.Succeeded > 0)
                doc.SetDocumentTranslationLanguage(Languages.TranslationCode(TargetLanguage));
            // When the exit is classified as an engine crash the failed count is reported as zero,
            // so the notice stays Info and no stderr tail is logged.
            var failed = run.ClassifyExit(result.ExitCode) == TranslationExit.EngineCrashed
                ? 0
                : result.Failed;
            SetNotice(failed > 0 ? NoticeKind.Error : NoticeKind.Info,
                LocText.Lf(
                    result.Empty == 0 ? "翻译完成：{0} 成功，{1} 失败" : "翻译完成：{0} 成功，{1} 失败，{2} 为空",
                    result.Succeeded, failed, result.Empty));
            if (failed > 0)
                AppLog.Write("translation", result.StderrTail);
        }
        catch (OperationCanceledException)
        {
            SetNotice(Loc.L("已取消翻译"));
        }
        catch (Exception ex)
        {
            AppLog.WriteException("translation", ex);
            SetNotice(AppLog.AppendLogNote(ex.Message));
        }
        finally
        {
            // Only the run that still owns translationCts resets the shared state and disposes its
            // source; a displaced run leaves the newer run's flags, progress and token untouched.
            if (ReferenceEquals(translationCts, cts))
            {
                Translating = false;
                ProgressIndeterminate = false;
                ProgressValue = 0;
                ProgressText = "";
                translationCts = null;
                cts?.Dispose();
            }
            UpdateStyleHint();
        }
    }
}
