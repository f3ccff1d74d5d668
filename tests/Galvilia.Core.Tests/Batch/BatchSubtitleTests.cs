/*
 * Drives BatchSubtitleManager end to end on real media made by TestMedia: scanning a folder tree,
 * preparing subtitles, pausing and stopping, retrying, saving and restoring a session, burning
 * through the converter, and estimating translation work. Services builds the BatchServices every
 * test here and the BreezeWhisper batch test share, and its Translate delegate throws. The first
 * test is one ordered story, with each step starting from the stages the one before left. So a
 * scan, a paused and stopped run, a second run, a retry, a save and restore and the burn run
 * cannot be reordered.
 */
using Galvilia.Core.Batch;
using Galvilia.Core.Encoders;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Tests.Batch;

public class BatchSubtitleTests
{
    /// <summary>
    /// Services loads DejaVuSans.ttf from this absolute folder and passes the result with `!`, so
    /// these tests need that font installed there.
    /// </summary>
    private const string FontsDir = "/usr/share/fonts/truetype/dejavu";
    /// <summary>
    /// Two cues, 0.5–2.0 s and 2.0–2.9 s, that fit inside the generated clip. The assertions
    /// compare cue texts and end times against this text.
    /// </summary>
    private const string Srt = "1\n00:00:00,500 --> 00:00:02,000\nFirst line\n\n2\n00:00:02,000 --> 00:00:02,900\nSecond line\n";

    // No translation service: these runs translate nothing, so a call would be a fault.
    internal static BatchServices Services(TestMedia media, EncoderProbeResult? encoders = null) => new()
    {
        Paths = media.Paths,
        LogDirectory = media.PathOf("logs"),
        Encoders = () => encoders!,
        Font = new SubtitleFontOption("dejavu", "DejaVu Sans", false, false, FontFile.TryLoad(Path.Combine(FontsDir, "DejaVuSans.ttf"))!),
        FontsDir = FontsDir,
        Credentials = new DpapiCredentialStore(media.PathOf("translation-keys.json")),
        Translate = (_, _, _, _) => throw new InvalidOperationException("nothing is sent for translation here"),
    };

    /// <summary>
    /// Checks the condition every 20 ms for up to 30 s and then asserts it, so a state that never
    /// arrives fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !condition() && DateTime.UtcNow < deadline;)
            await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task Original_only_batch_prepares_pauses_stops_retries_restores_and_hands_burns_to_the_converter()
    {
        using var media = new TestMedia();
        var folder = Directory.CreateDirectory(media.PathOf("videos")).FullName;
        var clip = media.Video();
        File.Copy(clip, Path.Combine(folder, "a.mp4"));
        File.WriteAllText(Path.Combine(folder, "a.srt"), Srt);
        // b.mp4 sits one folder down with a sibling SRT that does not parse. The scan must reach
        // it and list it as SubtitleReady, and it fails only when prepared.
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        File.Copy(clip, Path.Combine(sub, "b.mp4"));
        File.WriteAllText(Path.Combine(sub, "b.srt"), "not a subtitle file");
        File.WriteAllText(media.PathOf("embedded.srt"), Srt);
        // c.mkv holds the clip's streams plus embedded.srt muxed as an SRT track and has no
        // sibling file, so its subtitles can only come from EmbeddedTrack.
        media.Make("videos/c.mkv", "-i", clip, "-i", media.PathOf("embedded.srt"), "-map", "0", "-map", "1", "-c", "copy", "-c:s", "srt");

        // Joined as MainViewModel joins it, with the real encoder probe (which finds the bundled
        // build's software encoders on this machine).
        var encoders = await EncoderProbe.ProbeAsync(media.Paths, "test");
        var manager = new BatchSubtitleManager(Services(media, encoders));
        // OriginalOnly does not translate, which keeps the throwing Translate delegate unused.
        manager.SetStyle(new BatchStyle { Mode = SubtitleExportMode.OriginalOnly });
        Assert.False(manager.Style.Translates);

        await manager.ScanAsync(folder);
        // Order() sorts the names, so the assertion does not depend on the order the scan found
        // the files.
        Assert.Equal(["a.mp4", "b.mp4", "c.mkv"], manager.Items.Select(i => i.FileName).Order());
        Assert.All(manager.Items, i => Assert.Equal(BatchStage.SubtitleReady, i.Stage));
        Assert.NotNull(manager.Items.Single(i => i.FileName == "c.mkv").EmbeddedTrack);
        Assert.Null(manager.StartBlockReason(includeBurn: false));

        // Paused once the first item is prepared, then stopped: the rest stay where they were.
        void pauseAfterFirst() { if (manager.IsRunning && !manager.IsPaused && manager.Items.Any(i => i.Stage == BatchStage.Prepared)) manager.Pause(); }
        // The handler runs on every Changed event and pauses as soon as one item is Prepared. It
        // is removed again once paused, so the later runs are not paused.
        manager.Changed += pauseAfterFirst;
        var run = manager.StartAsync(includeBurn: false);
        await Until(() => manager.IsPaused);
        manager.Changed -= pauseAfterFirst;
        // The pause gets 300 ms in which it could wrongly prepare another item before the count is
        // checked.
        await Task.Delay(300);
        Assert.Single(manager.Items, i => i.Stage == BatchStage.Prepared);
        manager.Stop();
        await run;
        Assert.True(manager.LastSummary is { WasStopped: true, Finished: 1 });

        // The second run continues with what the stopped one left. b.mp4 fails on its unreadable
        // SRT, and the other two end Prepared.
        await manager.StartAsync(includeBurn: false);
        var broken = manager.Items.Single(i => i.FileName == "b.mp4");
        Assert.Equal(BatchStage.Failed, broken.Stage);
        Assert.Equal(2, manager.Items.Count(i => i.Stage == BatchStage.Prepared));

        // A valid SRT written to the failed item's sibling path, then a retry by its key, should
        // bring all three items to Prepared.
        File.WriteAllText(broken.SiblingSrt!, Srt);
        await manager.RetryItemAsync(broken.Key);
        Assert.All(manager.Items, i => Assert.Equal(BatchStage.Prepared, i.Stage));
        // The track taken out of the Matroska file is 23 ms later, as every track there (the video's codec delay).
        foreach (var item in manager.Items)
        {
            var prepared = SrtParser.Parse(SubtitleTextFile.ReadAllText(manager.Resolver.PreparedSrtPath(item, SubtitleExportMode.OriginalOnly)).Text);
            Assert.Equal(SrtParser.Parse(Srt).Select(c => c.Text), prepared.Select(c => c.Text));
            // A tolerance of 0.05 s absorbs the Matroska shift: an end of 2.000 s against 2.023 s
            // passes.
            Assert.All(SrtParser.Parse(Srt).Zip(prepared), p => Assert.Equal(p.First.End, p.Second.End, 0.05));
        }
        // Even b.mp4, which lives in the sub folder, is prepared under the scanned folder's own
        // output folder.
        Assert.StartsWith(Path.Combine(folder, BatchNaming.OutputFolderName), manager.Resolver.PreparedSrtPath(broken, SubtitleExportMode.OriginalOnly));

        // The session persists and a new manager (the next start of the program) restores it.
        var store = new BatchSessionStore(media.PathOf("batch-session.json"));
        // The snapshot is taken with includeBurn set, so the loaded session must carry IncludeBurn
        // back.
        Assert.True(store.Save(manager.Snapshot(includeBurn: true)));
        var restored = new BatchSubtitleManager(Services(media, encoders));
        var session = store.Load();
        Assert.True(session.IncludeBurn);
        await restored.RestoreAsync(session);
        Assert.Equal(SubtitleExportMode.OriginalOnly, restored.Style.Mode);
        Assert.Equal(manager.SelectedKeys.Order(), restored.SelectedKeys.Order());
        Assert.All(restored.Items, i => Assert.Equal(BatchStage.Prepared, i.Stage));

        // Burning goes through the Converter with the job's default encoding: no GPU here, so the
        // bundled software encoder burns each item into a playable H.264 file.
        await restored.StartAsync(includeBurn: true);
        // All three prepared items are burned and none fails.
        Assert.True(restored.LastSummary is { Failed: 0, Finished: 3 });
        Assert.All(restored.Items, i => Assert.Equal(BatchStage.Done, i.Stage));
        foreach (var item in restored.Items)
        {
            var burned = await MediaProbe.ProbeAsync(media.Paths, restored.Resolver.BurnedPath(item, SubtitleExportMode.OriginalOnly));
            Assert.Equal("h264", burned.PrimaryVideo!.CodecName);
            // A precision of 0 compares whole seconds: each burned file keeps the clip's length of
            // about 3 s.
            Assert.Equal(3, burned.DurationSeconds, 0);
        }
    }

    [Fact]
    public async Task A_newer_scan_keeps_its_folder_and_a_folder_video_never_shares_an_external_items_key()
    {
        using var media = new TestMedia();
        var clip = media.Video(seconds: 1);
        // The external video lives outside both folders and is added as a file before any scan.
        var external = Path.Combine(Directory.CreateDirectory(media.PathOf("elsewhere")).FullName, "a.mp4");
        File.Copy(clip, external);
        var first = Directory.CreateDirectory(media.PathOf("first")).FullName;
        var second = Directory.CreateDirectory(media.PathOf("second")).FullName;
        // first stays empty, while second gets an a.mp4 with the same name as the external file.
        File.Copy(clip, Path.Combine(second, "a.mp4"));

        var manager = new BatchSubtitleManager(Services(media));
        await manager.AddFilesAsync([external]);
        // A folder dropped while the previous one is still being read replaces it.
        var replaced = manager.ScanAsync(first);
        await manager.ScanAsync(second);
        await replaced;

        // Although the replaced scan is awaited last, the manager keeps the second folder and a
        // Ready state.
        Assert.Equal((second, BatchScanState.Ready), (manager.Folder, manager.ScanState));
        Assert.NotNull(manager.OutputFolder);
        // The external a.mp4 and second/a.mp4 must stay two items whose keys differ even ignoring
        // case.
        Assert.Equal(2, manager.Items.Select(i => i.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public async Task Estimate_counts_characters_to_translate_skips_text_already_in_the_target_and_rereads_a_changed_file()
    {
        using var media = new TestMedia();
        var folder = Directory.CreateDirectory(media.PathOf("videos")).FullName;
        var clip = media.Video(seconds: 1);
        File.Copy(clip, Path.Combine(folder, "en.mp4"));
        // en.srt is already English, the target language, so it should be skipped rather than
        // counted.
        File.WriteAllText(Path.Combine(folder, "en.srt"),
            "1\n00:00:00,000 --> 00:00:05,000\nThe weather is lovely today and we are going for a long walk in the park.\n\n" +
            "2\n00:00:05,000 --> 00:00:10,000\nAfterwards we will have dinner together with our friends from the village.\n");
        File.Copy(clip, Path.Combine(folder, "zh.mp4"));
        var zh = Path.Combine(folder, "zh.srt");
        // The one zh cue is 6 characters long.
        File.WriteAllText(zh, "1\n00:00:00,000 --> 00:00:05,000\n今天天气很好\n");

        var manager = new BatchSubtitleManager(Services(media));
        manager.SetStyle(new BatchStyle { Mode = SubtitleExportMode.TranslatedOnly, TargetLanguageName = "English" });
        await manager.ScanAsync(folder);

        var estimate = await manager.EstimateAsync(includeBurn: false);
        // One item to translate (zh) with 6 characters, and one item (en) skipped for its
        // language.
        Assert.Equal((1, 6, 1), (estimate.TranslatedItemCount, estimate.TranslationCharacters, estimate.LanguageSkippedItemCount));

        // The new text is 12 characters long, so the second estimate must read the file again
        // rather than reuse the first count.
        File.WriteAllText(zh, "1\n00:00:00,000 --> 00:00:05,000\n今天天气很好，我们去公园\n");
        Assert.Equal(12, (await manager.EstimateAsync(includeBurn: false)).TranslationCharacters);
    }
}
