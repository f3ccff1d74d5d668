using System.Net;
using System.Net.Sockets;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Subtitles;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.BreezeWhisper;

/// <summary>Tests that point <see cref="BreezeWhisperClient.Port"/> at a stand-in run one at a time.</summary>
[CollectionDefinition("BreezeWhisper port", DisableParallelization = true)]
public sealed class BreezeWhisperPortCollection;

[Collection("BreezeWhisper port")]
public sealed class BreezeWhisperClientTests : IDisposable
{
    private readonly TestMedia media = new();
    private readonly BreezeWhisperService service = new();

    public BreezeWhisperClientTests() => BreezeWhisperClient.Port = service.Port;

    public void Dispose()
    {
        service.Dispose();
        media.Dispose();
    }

    [Fact]
    public async Task Generates_subtitles_for_a_video_through_the_companion()
    {
        var video = media.Video(seconds: 6);
        using var client = new BreezeWhisperClient();
        var check = await client.CheckCapabilityAsync(null, CancellationToken.None);
        Assert.Equal(CapabilityOutcome.Ok, check.Outcome);
        // The first choice is taken from the options the capability check reported.
        var choice = TranscribeOptions.From(check.Capability!)!.InitialChoice(null);

        var phases = new List<string>();
        var outcome = await client.TranscribeVideoAsync(media.Paths, video, choice, BreezeWhisperClient.ZhVariantFor("zh-Hant"),
            "1.0.0", p => phases.Add(p.Phase), CancellationToken.None);

        var ok = Assert.IsType<TranscribeOutcome.Succeeded>(outcome);
        Assert.Null(RecognitionSanityCheck.Problem(BreezeWhisperClient.ForSanityCheck(ok.Segments)));
        // 6 s of audio: four 1.5 s lines, every second one ending a sentence.
        Assert.Equal(4, ok.Segments.Count);
        Assert.Equal(("large-v3-turbo", "en"), (ok.Model, ok.Language));
        // MergeSentences joins lines until one ends a sentence: four lines give two cues, the
        // first spanning 0 to 3.0 s.
        var cues = BreezeWhisperClient.ToCues(ok.Segments, RecognitionSegmentation.MergeSentences);
        Assert.Equal(["line 1 and line 2 ends.", "line 3 and line 4 ends."], cues.Select(c => c.Text));
        Assert.Equal((0.0, 3.0), (cues[0].Start, cues[0].End));
        // Distinct keeps the first-seen order, so the phases must be reported in this sequence
        // however often each repeats.
        Assert.Equal(["extractingAudio", "queued", "transcribing"], phases.Distinct());
    }

    [Fact]
    public async Task An_absent_or_other_generation_companion_gives_its_outcome()
    {
        // A companion that offers only contract version 2 is reported as Outdated.
        service.ContractVersions = [2];
        using (var client = new BreezeWhisperClient())
            Assert.Equal(CapabilityOutcome.Outdated, (await client.CheckCapabilityAsync(null, CancellationToken.None)).Outcome);

        // Nothing listens and (off Windows) nothing is installed to start.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 takes a free port, and stopping the listener frees it again, so the
        // client finds nothing listening there.
        probe.Start();
        BreezeWhisperClient.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (var client = new BreezeWhisperClient())
            Assert.Equal(CapabilityOutcome.NotInstalled, (await client.CheckCapabilityAsync(null, CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task A_failed_job_or_a_video_without_sound_gives_a_failure_with_its_reason()
    {
        using var client = new BreezeWhisperClient();
        var notDownloaded = await client.TranscribeVideoAsync(media.Paths, media.Video(), new TranscribeChoice("medium", "auto"),
            null, "1.0.0", null, CancellationToken.None);
        Assert.Equal(BreezeWhisperContract.ErrorCodes.ModelUnavailable, Assert.IsType<TranscribeOutcome.Failed>(notDownloaded).ErrorCode);

        // The request record is taken before the mute video. It must be unchanged afterwards, so
        // the no-sound failure has to come before anything is sent.
        var requests = service.Requests;
        // mute.mp4 has only a 1 s test-pattern video stream and no audio stream.
        var mute = media.Make("mute.mp4", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10:duration=1", "-c:v", "libx264");
        var noSound = await client.TranscribeVideoAsync(media.Paths, mute, null, null, "1.0.0", null, CancellationToken.None);
        Assert.Equal("这个视频没有音轨，没有可识别的声音。", Assert.IsType<TranscribeOutcome.Failed>(noSound).Message);
        Assert.Equal(requests, service.Requests);
    }

    [Fact]
    public async Task Cancelling_a_running_job_cancels_it_on_the_service()
    {
        // The job never finishes on its own, so the cancel is certain to arrive while it runs.
        service.PollsPerJob = int.MaxValue;
        using var client = new BreezeWhisperClient();
        using var cts = new CancellationTokenSource();
        var outcome = await client.TranscribeVideoAsync(media.Paths, media.Video(), null, null, "1.0.0",
            p => { if (p.Phase == "transcribing") cts.Cancel(); }, cts.Token);
        Assert.IsType<TranscribeOutcome.Cancelled>(outcome);
        // Exactly one cancel must reach the service.
        Assert.Single(service.Cancelled);
    }

    [Fact]
    public void Recognized_segments_stay_lines_as_they_are_when_merging_is_off()
    {
        // One line with padded text, one ending before it starts, and one that is only spaces.
        BreezeWhisperContract.Segment[] segments =
        [
            new() { Start = 0, End = 1, Text = " one " },
            new() { Start = 1, End = 0.5, Text = "two." },
            new() { Start = 2, End = 3, Text = "  " },
        ];
        // Original trims the text, raises the 0.5 s end to the 1 s start, and drops the blank
        // line.
        Assert.Equal([new SrtCue(0, 1, "one"), new SrtCue(1, 1, "two.")],
            BreezeWhisperClient.ToCues(segments, RecognitionSegmentation.Original));
        // Merging joins "one" and "two." into one cue from 0 to 1 s.
        Assert.Equal([new SrtCue(0, 1, "one two.")], BreezeWhisperClient.ToCues(segments, RecognitionSegmentation.MergeSentences));
    }
}
