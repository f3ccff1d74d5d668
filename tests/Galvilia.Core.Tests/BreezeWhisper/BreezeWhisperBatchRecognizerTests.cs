using Galvilia.Core.Batch;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Tests.Batch;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.BreezeWhisper;

[Collection("BreezeWhisper port")]
public sealed class BreezeWhisperBatchRecognizerTests : IDisposable
{
    private readonly TestMedia media = new();
    private readonly BreezeWhisperService service = new();

    public BreezeWhisperBatchRecognizerTests() => BreezeWhisperClient.Port = service.Port;

    public void Dispose()
    {
        service.Dispose();
        media.Dispose();
    }

    [Fact]
    public async Task Batch_recognizes_a_folder_item_without_subtitles_through_the_companion()
    {
        var folder = Directory.CreateDirectory(media.PathOf("videos")).FullName;
        File.Copy(media.Video(), Path.Combine(folder, "a.mp4"));

        // Joined as MainViewModel joins it when LocalAIBackend.UsesBreezeWhisper is on.
        var services = BatchSubtitleTests.Services(media);
        // The shared Services from BatchSubtitleTests supply everything else; only the Recognizer
        // is added here.
        services.Recognizer = new BreezeWhisperBatchRecognizer(() => new BreezeWhisperClient(), media.Paths,
            () => null, () => BreezeWhisperClient.ZhVariantFor("en"), "1.0.0");
        var manager = new BatchSubtitleManager(services);
        manager.SetStyle(new BatchStyle { Mode = SubtitleExportMode.OriginalOnly });
        await manager.ScanAsync(folder);
        var item = Assert.Single(manager.Items);
        // With no sibling or embedded subtitle the item is NoSubtitle, yet starting is expected to
        // be allowed because a recognizer is set.
        Assert.Equal(BatchStage.NoSubtitle, item.Stage);
        Assert.Null(manager.StartBlockReason(includeBurn: false));

        await manager.StartAsync(includeBurn: false);

        // The run itself makes the companion's capability check and keeps its result in
        // RecognitionCheck.
        Assert.Equal(CapabilityOutcome.Ok, manager.RecognitionCheck!.Outcome);
        Assert.True(manager.LastSummary is { Recognized: 1, Finished: 1, Failed: 0 });
        Assert.Equal(BatchStage.Prepared, item.Stage);
        // 3 s of audio: two 1.5 s lines merged into one sentence, kept beside the video and prepared.
        Assert.Equal(Path.Combine(folder, "a.srt"), item.SiblingSrt);
        var prepared = SrtParser.Parse(SubtitleTextFile.ReadAllText(manager.Resolver.PreparedSrtPath(item, SubtitleExportMode.OriginalOnly)).Text);
        Assert.Equal(["line 1 and line 2 ends."], prepared.Select(c => c.Text));
    }
}
