/*
 * Drives SubtitleTranslationRunner against an in-process stub translation server for each
 * provider. The tests cover cue-to-translation mapping, DeepL's document route and its text
 * fallback, credential checks, retry rules, cancellation between batches, the cache, Chinese
 * script conversion and runs over selected cues. xUnit builds a new instance per test, so each
 * test gets a fresh stub whose failure settings and request count the assertions read. Each test
 * also gets a translator whose retry delay only records the wait it was asked for. Run fills in
 * provider-specific credentials and always requests simplified-to-traditional conversion, so tests
 * that need another mode build their own request.
 */
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.Translation;

public class SubtitleTranslationRunnerTests : IDisposable
{
    /// <summary>
    /// The stub server and the default credentials share this key, so passing any other key makes
    /// the stub answer with an authentication failure, as the wrong-key test relies on.
    /// </summary>
    private const string Key = "secret:fx";
    /// <summary>
    /// The app id here matches the one Credentials gives Baidu, so Baidu requests from the default
    /// credentials pass the stub's check.
    /// </summary>
    private readonly TranslationServices server = new(Key, "app-1");
    /// <summary>
    /// Every back-off delay the translator requests, in order; the rate-limit test expects 1 s then
    /// 2 s, and tests without back-off expect this list to stay empty.
    /// </summary>
    private readonly List<TimeSpan> waits = [];
    private readonly SubtitleTranslator translator;
    private readonly SubtitleTranslationRunner runner;

    public SubtitleTranslationRunnerTests()
    {
        // Joined the way MainViewModel joins them, with the retry waits recorded instead of slept.
        var endpoints = TranslationEndpoints.AllAt(server.Root);
        // The adapter factory is called with a provider id and builds an adapter against the
        // stub's endpoints. The failing-batch test shows that three failed attempts exhaust a
        // batch.
        translator = new SubtitleTranslator(id => TranslationAdapterFactory.Create(id, endpoints), 3,
            (wait, _) => { waits.Add(wait); return Task.CompletedTask; });
        // The DeepL document translator uses the same stub endpoints, giving the runner the
        // document route that only DeepL takes.
        runner = new SubtitleTranslationRunner(translator, new DeepLDocumentTranslator(endpoints));
    }

    public void Dispose() => server.Dispose();

    /// <summary>
    /// Cue i spans i*2 to i*2+1.5, so the third cue runs from 4 to 5.5. Fresh Guids make every cue
    /// distinct, and results are looked up by these ids.
    /// </summary>
    private static List<SubtitleCue> Cues(params string[] texts) =>
        [.. texts.Select((t, i) => new SubtitleCue(Guid.NewGuid(), i * 2, i * 2 + 1.5, t))];

    /// <summary>
    /// Baidu also needs the app id the stub checks, and the custom OpenAI-compatible provider needs
    /// a base URL under the stub root plus a model name; the other providers take the key alone.
    /// </summary>
    private TranslationCredentials Credentials(TranslationProviderId provider) => provider switch
    {
        TranslationProviderId.Baidu => new(Key, "app-1"),
        TranslationProviderId.CustomOpenAICompatible => new(Key, "", server.Root + "/openai/v1/", "my-model"),
        _ => new(Key),
    };

    /// <summary>
    /// Falls back to the provider's default credentials when none are given, and always asks for
    /// simplified-to-traditional script handling.
    /// </summary>
    private Task<TranslationRunResult> Run(IReadOnlyList<SubtitleCue> cues, TranslationProviderId provider,
        string target = "English", TranslationCredentials? credentials = null, CancellationToken ct = default,
        IProgress<TranslationProgress>? progress = null) =>
        runner.RunAsync(cues, new(provider, target, credentials ?? Credentials(provider), ChineseScriptConversion.Mode.SimplifiedToTraditional), progress, ct);

    [Theory]
    [InlineData(TranslationProviderId.DeepL, "EN-US")]
    [InlineData(TranslationProviderId.OpenAI, "English")]
    [InlineData(TranslationProviderId.CustomOpenAICompatible, "English")]
    [InlineData(TranslationProviderId.Gemini, "English")]
    [InlineData(TranslationProviderId.Baidu, "en")]
    public async Task Each_provider_maps_every_cue_to_its_translation(TranslationProviderId provider, string code)
    {
        // The second cue holds two lines so Baidu's per-line handling is visible in the expected
        // text.
        var cues = Cues("Hello there.", "How are you?\nFine, thanks.", "Good night.");

        var result = await Run(cues, provider);

        Assert.Null(result.ErrorMessage);
        // Only DeepL goes through the document API; every other provider uses per-batch requests.
        Assert.Equal(provider == TranslationProviderId.DeepL, result.UsedDocumentApi);
        foreach (var cue in cues)
        {
            // Baidu translates line by line; the others take a cue's text whole.
            var expected = provider == TranslationProviderId.Baidu
                ? string.Join("\n", cue.Text.Split('\n').Select(l => TranslationServices.Translate(l, code)))
                : TranslationServices.Translate(cue.Text, code);
            // Each entry pairs the cue's source text with its translation.
            Assert.Equal((cue.Text, expected), result.Translated[cue.Id]);
        }
    }

    [Fact]
    public async Task DeepL_falls_back_to_the_text_api_when_the_document_route_fails()
    {
        server.FailWith = 503;
        // The single 503 hits the DeepL upload, so the runner retries the whole job through the
        // text API; Requests is then 1, one text call carrying both cues.
        server.FailCount = 1;   // the document upload
        var cues = Cues("One.", "Two.");

        var result = await Run(cues, TranslationProviderId.DeepL);

        Assert.False(result.UsedDocumentApi);
        Assert.Equal(1, result.Requests);
        Assert.Equal(TranslationServices.Translate("Two.", "EN-US"), result.Translated[cues[1].Id].Translation);
    }

    [Theory]
    [InlineData(TranslationProviderId.DeepL, "API Key")]
    [InlineData(TranslationProviderId.Baidu, "APP ID")]
    [InlineData(TranslationProviderId.CustomOpenAICompatible, "Base URL")]
    public async Task Missing_credentials_stop_before_any_request(TranslationProviderId provider, string named)
    {
        // DeepL gets an empty key, while Baidu and the custom provider get the key without an app
        // id or base URL, so each error should name the field that is absent.
        var result = await Run(Cues("Hello."), provider, credentials: new(provider == TranslationProviderId.DeepL ? "" : Key));

        Assert.Equal(TranslationErrorKind.MissingCredentials, result.LastError?.Kind);
        Assert.Contains(named, result.ErrorMessage!.ToString());
        Assert.Empty(result.Translated);
        // A request count of zero shows that the credential check happens before any network call.
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task Rate_limited_batches_retry_after_1_and_2_seconds()
    {
        server.FailWith = 429;
        // Two 429 answers and then a success: the waits grow from 1 s to 2 s, and the third
        // attempt succeeds, which gives 3 requests.
        server.FailCount = 2;
        var cues = Cues("Hello.");

        var result = await Run(cues, TranslationProviderId.OpenAI);

        Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], waits);
        Assert.Equal(3, result.Requests);
        Assert.Null(result.ErrorMessage);
        Assert.Single(result.Translated);
    }

    [Fact]
    public async Task A_batch_that_keeps_failing_is_counted_and_the_next_batch_still_runs()
    {
        server.FailWith = 500;
        server.FailCount = 3;   // every attempt of the first batch of 40
        // 45 cues split into a batch of 40 and a batch of 5. The three 500s use up all attempts of
        // the first batch, and the second batch succeeds: 3 + 1 = 4 requests, 40 failed, 5
        // translated, and LastError keeps the 500.
        var cues = Cues([.. Enumerable.Range(1, 45).Select(i => $"Line {i}.")]);

        var result = await Run(cues, TranslationProviderId.Gemini);

        Assert.Equal(40, result.FailedCount);
        Assert.Equal(5, result.Translated.Count);
        Assert.Equal(500, result.LastError!.StatusCode);
        Assert.NotNull(result.ErrorMessage);
        Assert.Equal(4, result.Requests);
    }

    [Fact]
    public async Task Errors_that_a_retry_cannot_mend_are_not_retried()
    {
        // A wrong key gives OpenAI an HTTP 401, while Baidu reports the bad signature as provider
        // code 54001. One request per run and no waits show that neither error is retried.
        var wrongKey = await Run(Cues("Hello."), TranslationProviderId.OpenAI, credentials: new("other"));
        var wrongSign = await Run(Cues("Hello."), TranslationProviderId.Baidu, credentials: new("other", "app-1"));

        Assert.Equal((TranslationErrorKind.Server, 401, false), (wrongKey.LastError!.Kind, wrongKey.LastError.StatusCode, wrongKey.LastError.IsProviderCode));
        Assert.Equal((TranslationErrorKind.Server, 54001, true), (wrongSign.LastError!.Kind, wrongSign.LastError.StatusCode, wrongSign.LastError.IsProviderCode));
        Assert.Equal(2, server.Requests);
        Assert.Empty(waits);
    }

    [Fact]
    public async Task A_count_mismatch_is_retried_at_once()
    {
        // The first answer holds fewer translations than the cues sent, so the runner resends the
        // batch without a back-off wait.
        server.ShortAnswers = 1;
        var cues = Cues("One.", "Two.");

        var result = await Run(cues, TranslationProviderId.CustomOpenAICompatible);

        Assert.Equal(2, result.Requests);
        Assert.Empty(waits);
        Assert.Equal(2, result.Translated.Count);
    }

    [Fact]
    public async Task Cancelling_stops_before_the_next_batch()
    {
        using var cts = new CancellationTokenSource();
        var cues = Cues([.. Enumerable.Range(1, 45).Select(i => $"Line {i}.")]);

        // Sync reports on the runner's own thread, so the cancel happens right after the first
        // batch of 40 reports. The runner then stops before sending the second batch, leaving one
        // request and 40 translations.
        var result = await Run(cues, TranslationProviderId.Baidu, ct: cts.Token,
            progress: new Sync(p => { if (p.Done == 40) cts.Cancel(); }));

        Assert.True(result.Cancelled);
        Assert.Equal(40, result.Translated.Count);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task The_cache_answers_a_repeat_without_a_request()
    {
        var cues = Cues("Hello.", "Bye.");
        // Primes the cache with both texts.
        await Run(cues, TranslationProviderId.Gemini);

        // The same texts in another order and with new cue ids are both served from the cache, so
        // the cache key does not depend on cue id or position.
        var again = await Run(Cues("Bye.", "Hello."), TranslationProviderId.Gemini);
        // Changing only the model misses the cache, so one request carries both cues; over the
        // three runs the server sees 2 requests.
        var otherModel = await Run(cues, TranslationProviderId.Gemini, credentials: new(Key, Model: "gemini-other"));

        Assert.Equal((0, 2), (again.Requests, again.CacheHits));
        Assert.Equal((1, 0), (otherModel.Requests, otherModel.CacheHits));
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public async Task Chinese_that_differs_only_in_script_is_converted_here_unless_the_provider_rewrites_wording()
    {
        var cues = Cues("我们的软件很好。", "这个问题不大。");
        Task<TranslationRunResult> ToTraditional(ChineseScriptConversion.Mode mode, TranslationProviderId provider) =>
            runner.RunAsync(cues, new(provider, "繁體中文", Credentials(provider), mode), null, default);

        // In SimplifiedToTraditional mode the runner converts the characters itself and sends
        // nothing, so the result swaps characters one for one, without rewording.
        var glyphs = await ToTraditional(ChineseScriptConversion.Mode.SimplifiedToTraditional, TranslationProviderId.OpenAI);
        var deepLIdiomatic = await ToTraditional(ChineseScriptConversion.Mode.Idiomatic, TranslationProviderId.DeepL);
        // DeepL in Idiomatic mode is also converted locally, so neither run has reached the server
        // yet.
        Assert.Equal(0, server.Requests);
        // An LLM provider in Idiomatic mode gets the text and rewrites the wording, so no local
        // conversion is reported.
        var llmIdiomatic = await ToTraditional(ChineseScriptConversion.Mode.Idiomatic, TranslationProviderId.OpenAI);

        Assert.Equal(ChineseScriptConversion.Direction.SimplifiedToTraditional, glyphs.ScriptConversion);
        Assert.Equal(("我们的软件很好。", "我們的軟件很好。"), glyphs.Translated[cues[0].Id]);
        Assert.Equal("這個問題不大。", deepLIdiomatic.Translated[cues[1].Id].Translation);
        Assert.Null(llmIdiomatic.ScriptConversion);
        Assert.Equal(TranslationServices.Translate("这个问题不大。", "繁體中文"), llmIdiomatic.Translated[cues[1].Id].Translation);
    }

    [Fact]
    public async Task Selected_cues_alone_are_translated_and_shared_with_the_cache()
    {
        var all = Cues("One.", "Two.", "Three.", "Four.", "Five.");
        // Mode.None keeps script conversion out of the way, so only selection and caching are
        // tested.
        var request = new TranslationRequest(TranslationProviderId.DeepL, "Deutsch", new(Key), ChineseScriptConversion.Mode.None);
        // Selecting cues 0, 1 and 3 forms two contiguous runs, starting at cues 0 and 3, which
        // RunStarts records.
        var selection = TranslationSelection.From(all, new HashSet<Guid> { all[0].Id, all[1].Id, all[3].Id });

        // Only the three selected cues are translated, through the DeepL document API.
        var first = await runner.RunSelectedAsync(all, selection, request, null, default);
        // The second selection covers cues 0 to 3. Three of them were translated by the first run
        // and come from the cache, so only "Three." is new, and four translations are returned.
        var second = await runner.RunSelectedAsync(all, TranslationSelection.From(all, all.Take(4).Select(c => c.Id).ToHashSet()), request, null, default);

        Assert.Equal(new HashSet<Guid> { all[0].Id, all[3].Id }, selection.RunStarts);
        Assert.True(first.UsedDocumentApi);
        Assert.Equal(new[] { all[0].Id, all[1].Id, all[3].Id }.ToHashSet(), first.Translated.Keys.ToHashSet());
        Assert.Equal(TranslationServices.Translate("Four.", "DE"), first.Translated[all[3].Id].Translation);
        Assert.Equal(3, second.CacheHits);
        Assert.Equal(TranslationServices.Translate("Three.", "DE"), second.Translated[all[2].Id].Translation);
        Assert.Equal(4, second.Translated.Count);
    }

    /// <summary>Reports on the caller's thread, so a test can act at an exact point.</summary>
    private sealed class Sync(Action<TranslationProgress> report) : IProgress<TranslationProgress>
    {
        /// <summary>
        /// Calls the action directly, unlike Progress&lt;T&gt;, which may post to a captured
        /// synchronization context.
        /// </summary>
        public void Report(TranslationProgress value) => report(value);
    }
}
