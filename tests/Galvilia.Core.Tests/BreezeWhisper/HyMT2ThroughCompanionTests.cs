using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.BreezeWhisper;

/// <summary>In the port collection: it also switches the process-wide LocalAIBackend to the companion.</summary>
[Collection("BreezeWhisper port")]
public sealed class HyMT2ThroughCompanionTests : IDisposable
{
    private readonly BreezeWhisperService service = new();
    private readonly SubtitleTranslationRunner runner;

    public HyMT2ThroughCompanionTests()
    {
        BreezeWhisperClient.Port = service.Port;
        LocalAIBackend.UsesBreezeWhisper = true;
        // Joined the way MainViewModel joins them, retry waits skipped.
        var endpoints = TranslationEndpoints.Default with { BreezeWhisper = () => new BreezeWhisperClient() };
        // The translator gets the number 3 and a delay that completes at once, beside the adapter
        // factory that builds HyMT2 on the companion endpoint.
        var translator = new SubtitleTranslator(id => TranslationAdapterFactory.Create(id, endpoints), 3, (_, _) => Task.CompletedTask);
        runner = new SubtitleTranslationRunner(translator, new DeepLDocumentTranslator(endpoints));
    }

    public void Dispose()
    {
        LocalAIBackend.UsesBreezeWhisper = false;
        service.Dispose();
    }

    private Task<TranslationRunResult> Run(IReadOnlyList<SubtitleCue> cues, string target) => runner.RunAsync(cues,
        new TranslationRequest(TranslationProviderId.HyMT2, target, TranslationCredentials.Empty, ChineseScriptConversion.Mode.None),
        null, CancellationToken.None);

    [Fact]
    public async Task Translates_subtitles_with_HyMT2_through_the_companion()
    {
        // 45 lines make a batch of 40 and one of 5; the second holds a line the service can't translate.
        List<SubtitleCue> cues = [.. Enumerable.Range(1, 45).Select(i => new SubtitleCue(Guid.NewGuid(), i, i + 0.5, i == 44 ? "♪♪" : $"Line {i}."))];

        // The target is named by its language name, and the translations come back marked with the
        // code "ja".
        var result = await Run(cues, "日本語");

        // Only the first batch of 40 is kept; all 5 of the second batch count as failed, though
        // the message reports the single untranslatable line.
        Assert.Equal(40, result.Translated.Count);
        Assert.Equal(("Line 1.", "[ja] Line 1."), result.Translated[cues[0].Id]);
        Assert.Equal(5, result.FailedCount);
        Assert.Equal("Hy-MT2 有 1 条没能翻译", result.LastError!.Message);
    }

    [Fact]
    public async Task A_companion_that_cannot_serve_the_language_or_version_fails_the_run_with_the_reason()
    {
        List<SubtitleCue> cues = [new(Guid.NewGuid(), 0, 1, "Hello.")];

        // Portuguese is not in the companion's Hy-MT2 lane.
        var unsupported = await Run(cues, "Português");
        // The companion refuses Portuguese, and the run reports UnsupportedLanguage.
        Assert.Equal(TranslationErrorKind.UnsupportedLanguage, unsupported.LastError!.Kind);

        service.ContractVersions = [2];
        var outdated = await Run(cues, "English");
        Assert.Empty(outdated.Translated);
        Assert.Contains("太旧", outdated.LastError!.Message);
        // An outdated companion translates nothing, and the error is marked not retryable, so a
        // retry would not help.
        Assert.False(outdated.LastError.IsRetryable);
    }
}
