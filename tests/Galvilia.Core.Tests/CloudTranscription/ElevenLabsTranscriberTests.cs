/*
 * Drives ElevenLabsTranscriber end to end against a local ElevenLabsService server, which records
 * the form fields and number of requests it receives and can be told to fail or run out of quota.
 * Each test gets its transcriber from Transcriber, which points BaseUrl at that server and
 * replaces Delay with an already-finished task so retries cost no time. The test media and the
 * server live for one test instance and are disposed together.
 */
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.CloudTranscription;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.CloudTranscription;

public sealed class ElevenLabsTranscriberTests : IDisposable
{
    private const string Key = "sk_test_0123456789";
    private readonly TestMedia media = new();
    /// <summary>
    /// The server is configured with Key, so a transcriber built with any other key is refused,
    /// which the bad-key test relies on.
    /// </summary>
    private readonly ElevenLabsService service = new() { ApiKey = Key };

    public void Dispose()
    {
        service.Dispose();
        media.Dispose();
    }

    /// <summary>Made the way the App's ElevenLabsService.Create makes it, pointed at the stand-in; retries don't wait.</summary>
    private ElevenLabsTranscriber Transcriber(string key = Key, string? zhVariant = null) => new(media.Paths, key)
    {
        BaseUrl = new Uri(service.BaseUrl),
        ZhVariant = zhVariant,
        Delay = (_, _) => Task.CompletedTask,
    };

    [Fact]
    public async Task Generates_subtitles_for_a_video_through_ElevenLabs()
    {
        var phases = new List<string>();
        // With language "auto" the request must leave out language_code, and the detected language
        // comes back as en; progress phases repeat while a phase runs, hence the Distinct in the
        // check below.
        var outcome = await Transcriber(zhVariant: BreezeWhisperClient.ZhVariantFor("zh-Hans"))
            .TranscribeVideoAsync(media.Video(), "auto", p => phases.Add(p.Phase), CancellationToken.None);

        var ok = Assert.IsType<TranscribeOutcome.Succeeded>(outcome);
        Assert.Equal(("elevenlabs-scribe_v2", "en"), (ok.Model, ok.Language));
        // 3 s of audio: a word every half second, four to a sentence.
        Assert.Equal(["word1 word2 word3 word4.", "word5 word6"], ok.Segments.Select(s => s.Text));
        // Six words across the two segments: word-level timestamps are requested
        // (timestamps_granularity is "word") and carried into each segment's Words.
        Assert.Equal(6, ok.Segments.Sum(s => s.Words!.Count));
        Assert.Equal("scribe_v2", service.LastFields["model_id"]);
        Assert.Equal("word", service.LastFields["timestamps_granularity"]);
        Assert.False(service.LastFields.ContainsKey("language_code"));
        Assert.Equal(["extractingAudio", "uploading", "transcribing"], phases.Distinct());
    }

    [Fact]
    public async Task Chinese_comes_back_in_the_interface_script()
    {
        // Asking for the zh-Hant variant makes the transcriber return text in traditional script,
        // as the expected first segment shows.
        var outcome = await Transcriber(zhVariant: BreezeWhisperClient.ZhVariantFor("zh-Hant"))
            .TranscribeVideoAsync(media.Video(), "zh", null, CancellationToken.None);
        var ok = Assert.IsType<TranscribeOutcome.Succeeded>(outcome);
        Assert.Equal("zh", ok.Language);
        Assert.Equal("第1個第2個第3個第4個。", ok.Segments[0].Text);
    }

    [Fact]
    public async Task A_bad_key_and_a_used_up_quota_give_their_messages()
    {
        var video = media.Video(seconds: 1);
        var badKey = Assert.IsType<TranscribeOutcome.Failed>(
            await Transcriber("sk_wrong").TranscribeVideoAsync(video, "auto", null, CancellationToken.None));
        Assert.Equal("ElevenLabs API Key 无效或已被删除，请到 设置 ▸ 生成字幕 重新填写。", badKey.Message);

        // A quota under one second is smaller than the one-second clip, so the server answers with
        // quota_exceeded.
        service.QuotaSeconds = 0.5;
        var quota = Assert.IsType<TranscribeOutcome.Failed>(
            await Transcriber().TranscribeVideoAsync(video, "auto", null, CancellationToken.None));
        Assert.Equal("ElevenLabs 账户额度不足，请到 ElevenLabs 官网充值或升级套餐后再试。", quota.Message);
        Assert.Equal("quota_exceeded", quota.ErrorCode);
        // Neither is retried.
        Assert.Equal(2, service.Requests);

        // A key that is only whitespace counts as missing and yields MissingKeyMessage.
        Assert.Equal(ElevenLabsTranscriber.MissingKeyMessage(), Assert.IsType<TranscribeOutcome.Failed>(
            await Transcriber(" ").TranscribeVideoAsync(video, "auto", null, CancellationToken.None)).Message);
    }

    [Fact]
    public async Task Server_errors_are_retried_and_then_reported()
    {
        var video = media.Video(seconds: 1);
        (service.FailWith, service.FailCount) = (503, 1);
        Assert.IsType<TranscribeOutcome.Succeeded>(
            await Transcriber().TranscribeVideoAsync(video, "auto", null, CancellationToken.None));
        Assert.Equal(2, service.Requests);

        (service.FailWith, service.FailCount) = (500, int.MaxValue);
        var failed = Assert.IsType<TranscribeOutcome.Failed>(
            await Transcriber().TranscribeVideoAsync(video, "auto", null, CancellationToken.None));
        Assert.Equal("ElevenLabs 服务暂时不可用，请稍后再试。", failed.Message);
        // One try and the two retries of RetryDelays.
        Assert.Equal(5, service.Requests);
    }
}
