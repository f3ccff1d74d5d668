/*
 * Runs a watch folder end to end with real media tools, joining ConvertQueue, WatchFolderManager
 * and WatchFolderStore the way the app does. A valid clip dropped into an inbox subfolder is
 * compressed into the matching output subfolder, and its source then moves to the processed
 * folder. A garbage file in the inbox root is recorded as a failure. The test polls for up to 30
 * seconds, checks the output with ffprobe, and then reloads the saved store to confirm that both
 * outcomes were persisted.
 */
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Media;
using Galvilia.Core.Queue;
using Galvilia.Core.Watch;

namespace Galvilia.Core.Tests.Watch;

public class WatchFolderTests
{
    [Fact]
    public async Task Dropped_file_is_compressed_by_the_default_preset_and_the_source_moves_while_a_broken_one_fails()
    {
        using var media = new TestMedia();
        var clip = media.Video();
        var workspace = Directory.CreateDirectory(media.PathOf("workspace")).FullName;
        var storePath = media.PathOf(WatchFolderStore.FileName);

        // Joined as MainViewModel joins them: the queue runs each job through a new Converter, the
        // watch manager probes with ffprobe and hears back through JobFinished.
        var encoders = await EncoderProbe.ProbeAsync(media.Paths, "test");
        // Each job gets a new Converter that writes its logs under the test media folder and uses
        // the encoders probed once above.
        var queue = new ConvertQueue((job, progress, onStarted, ct) =>
            new Converter(media.Paths, media.PathOf("logs")).RunAsync(job.Request, encoders, progress, ct, onStarted));
        using var watch = new WatchFolderManager(new WatchFolderServices
        {
            Probe = (file, ct) => MediaProbe.ProbeAsync(media.Paths, file, ct),
            Enqueue = (request, label) => { lock (queue) return queue.TryEnqueue(request, label, null, startImmediately: false) is not null; },
            SampleInterval = TimeSpan.FromMilliseconds(100),
            RequiredStableTicks = 2,
        }, new WatchFolderStore(storePath));
        // Finished jobs are reported back to the manager, which moves the source on success and
        // records failures.
        queue.JobFinished += job => watch.HandleJobFinished(job.Request, job.State, job.Outcome?.OutputPath, job.Outcome?.UserMessage);

        watch.SetMoveSourceAfterSuccess(true);
        watch.SetEnabled(true);
        // A null return means the workspace was accepted.
        Assert.Null(watch.SetWorkspace(workspace));
        Assert.Equal(WatchState.Active, watch.State);

        var sub = Directory.CreateDirectory(Path.Combine(watch.InboxPath!, "sub")).FullName;
        File.Copy(clip, Path.Combine(sub, "clip.mp4"));
        // These bytes are not a valid media file, so this file should end up as the one failure.
        File.WriteAllBytes(Path.Combine(watch.InboxPath!, "broken.mp4"), Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());

        // The output keeps the inbox's "sub" folder and takes a "-compressed" suffix.
        var output = Path.Combine(watch.OutputPath!, "sub", "clip-compressed.mp4");
        var moved = Path.Combine(watch.ProcessedPath!, "sub", "clip.mp4");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Waits for both the move and the failure, because either job may finish first.
        while (!(File.Exists(moved) && watch.FailedCount == 1) && DateTime.UtcNow < deadline)
            await Task.Delay(100);

        Assert.True(File.Exists(moved), string.Join("\n", watch.RecentActivity.Select(a => a.FileName + ": " + a.Message)));
        Assert.False(File.Exists(Path.Combine(sub, "clip.mp4")));
        var info = await MediaProbe.ProbeAsync(media.Paths, output);
        Assert.True(info.HasVideo && info.HasAudio);
        Assert.Equal("h264", info.PrimaryVideo!.CodecName);
        // Precision 0 compares the duration rounded to whole seconds.
        Assert.Equal(3, info.DurationSeconds, 0);
        Assert.Equal("broken.mp4", watch.LastFailure?.FileName);

        // A fresh store instance reads from disk, so these checks see what was persisted, not what
        // is held in memory.
        var saved = new WatchFolderStore(storePath).Load();
        Assert.Single(saved.ProcessedKeys);
        Assert.Single(saved.FailedKeys);
        Assert.Contains("broken.mp4", saved.FailedKeys[0]);
    }
}
