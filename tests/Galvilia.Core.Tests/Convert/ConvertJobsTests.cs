/*
 * Runs Converter directly and through ConvertQueue on real files that TestMedia makes with ffmpeg,
 * then probes each output with MediaProbe to check its streams, codecs, duration and size. Run
 * builds a fresh Converter for each call, with logs under a logs folder, and passes an encoder
 * probe result with no entries unless a test supplies its own. Rejected requests must leave the
 * output folder empty. The last test checks that the encoder probe cache is kept per environment
 * key and survives a new cache instance.
 */
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Localization;
using Galvilia.Core.Media;
using Galvilia.Core.Presentation;
using Galvilia.Core.Queue;

namespace Galvilia.Core.Tests.Convert;

/// <summary>Remux, trim, audio export and re-encode, each through <see cref="Converter"/> as the queue runs it.</summary>
public sealed class ConvertJobsTests : IDisposable
{
    /// <summary>
    /// An encoder list with no entries; tests that re-encode pass a real or hand-built result
    /// instead.
    /// </summary>
    private static readonly EncoderProbeResult NoEncoders = new("test", DateTime.UtcNow, []);
    private readonly TestMedia media = new();
    private readonly string output;

    /// <summary>
    /// Created inside the media folder, so Dispose removes it along with everything else.
    /// </summary>
    public ConvertJobsTests() => output = Directory.CreateDirectory(media.PathOf("out")).FullName;

    public void Dispose() => media.Dispose();

    private Task<MediaInfo> Probe(string file) => MediaProbe.ProbeAsync(media.Paths, file, default);

    private Task<ConvertOutcome> Run(ConvertRequest request, EncoderProbeResult? encoders = null)
        => new Converter(media.Paths, media.PathOf("logs")).RunAsync(request, encoders ?? NoEncoders);

    [Fact]
    public async Task Remux_keeps_every_audio_track_in_each_container_and_names_uniquely()
    {
        // Three inputs mapped in full: the test pattern plus two sine tones of different pitch,
        // which become two separate AAC audio tracks.
        var source = await Probe(media.Make("two-audio.mkv",
            "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-f", "lavfi", "-i", "sine=frequency=880:duration=2",
            "-map", "0", "-map", "1", "-map", "2", "-c:v", "libx264", "-c:a", "aac", "-shortest"));

        foreach (var container in new[] { "mp4", "mov", "mkv" })
        {
            // RemuxAudioPolicy.All is what keeps both tracks; every container is written from the
            // same source into the same folder.
            var preset = new ConvertPreset { Mode = ConvertMode.Remux, RemuxContainer = container, RemuxAudioPolicy = RemuxAudioPolicy.All };
            var outcome = await Run(new ConvertRequest(source, preset, output));

            Assert.Equal(ConvertStatus.Succeeded, outcome.Status);
            // The output takes the source name with the container's extension; the extension
            // differs on each pass, so no suffix is needed yet.
            Assert.Equal(Path.Combine(output, "two-audio." + container), outcome.OutputPath);
            var result = await Probe(outcome.OutputPath!);
            Assert.Equal(2, result.AudioStreams.Count());
            Assert.True(result.HasVideo);
            Assert.True(File.Exists(outcome.LogPath));
        }

        // A second run never overwrites the first output.
        var again = await Run(new ConvertRequest(source, new ConvertPreset { Mode = ConvertMode.Remux, RemuxContainer = "mkv" }, output));
        // two-audio.mkv already exists from the loop, so the next free name takes the -2 suffix.
        Assert.Equal(Path.Combine(output, "two-audio-2.mkv"), again.OutputPath);
        // No .galvilia-partial temporary file may be left behind after the runs.
        Assert.Empty(Directory.GetFiles(output, "*.galvilia-partial"));
    }

    [Fact]
    public async Task Trim_snaps_to_the_keyframe_before_the_start_and_cuts_losslessly()
    {
        var source = await Probe(media.Video(seconds: 4));

        // All times are offsets added to source.StartTime, because the container's timeline need
        // not begin at zero.
        var lookup = await KeyframeProbe.FindKeyframeAsync(media.Paths, source.Path, 1.5, source.StartTime);
        Assert.NotNull(lookup.Keyframe);
        Assert.InRange(lookup.Keyframe!.Value, source.StartTime + 0.95, source.StartTime + 1.05); // one keyframe a second

        // Cuts from the snapped keyframe (about 1.0 s) to 3 s, roughly 2 s of media, which the
        // duration range below allows for.
        var trim = new TrimRange(lookup.Keyframe.Value, source.StartTime + 3, source.StartTime + 1.5);
        var outcome = await Run(new ConvertRequest(source, new ConvertPreset { Mode = ConvertMode.Remux }, output) { Trim = trim });

        Assert.Equal(ConvertStatus.Succeeded, outcome.Status);
        // Stream copy cuts on packets, so the audio may run a little past the end.
        Assert.InRange((await Probe(outcome.OutputPath!)).DurationSeconds, 1.9, 2.4);
    }

    [Fact]
    public async Task Trim_is_refused_outside_remux_and_when_it_has_no_length()
    {
        var source = await Probe(media.Video());
        // A trim on an audio export is refused even though its range of 0 to 1 has length.
        var audio = new ConvertRequest(source, new ConvertPreset { Mode = ConvertMode.AudioOnly }, output) { Trim = new TrimRange(0, 1, 0) };
        // Start equals end, so this range has zero length.
        var empty = new ConvertRequest(source, new ConvertPreset { Mode = ConvertMode.Remux }, output) { Trim = new TrimRange(2, 2, 2) };

        foreach (var request in new[] { audio, empty })
            Assert.Equal(ConvertErrorKind.InvalidRequest, (await Run(request)).ErrorKind);
        // Neither refusal writes any file to the output folder.
        Assert.Empty(Directory.GetFiles(output));
    }

    [Fact]
    public async Task Audio_export_writes_each_format_with_its_codec_and_no_video()
    {
        var source = await Probe(media.Video());

        // Each entry holds the format, the expected extension and the codec name ffmpeg reports;
        // Passthrough keeps the source's AAC and is written as .m4a.
        foreach (var (format, ext, codec) in new[]
                 {
                     (AudioExportFormat.Mp3, "mp3", "mp3"), (AudioExportFormat.Wav, "wav", "pcm_s16le"),
                     (AudioExportFormat.Flac, "flac", "flac"), (AudioExportFormat.Passthrough, "m4a", "aac"),
                 })
        {
            var preset = new ConvertPreset { Mode = ConvertMode.AudioOnly, AudioFormat = format };
            var outcome = await Run(new ConvertRequest(source, preset, output));

            Assert.Equal(ConvertStatus.Succeeded, outcome.Status);
            Assert.Equal("." + ext, Path.GetExtension(outcome.OutputPath));
            var result = await Probe(outcome.OutputPath!);
            Assert.False(result.HasVideo);
            // Assert.Single also proves exactly one audio stream was written.
            Assert.Equal(codec, Assert.Single(result.AudioStreams).CodecName);
        }
    }

    [Fact]
    public async Task Audio_export_of_a_file_without_audio_is_refused()
    {
        // No audio input is given to ffmpeg, so AudioOnly mode has nothing to take and fails with
        // NoStreams.
        var silent = await Probe(media.Make("silent.mp4", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=1", "-c:v", "libx264"));
        var outcome = await Run(new ConvertRequest(silent, new ConvertPreset { Mode = ConvertMode.AudioOnly }, output));
        Assert.Equal(ConvertErrorKind.NoStreams, outcome.ErrorKind);
    }

    [Fact]
    public async Task Compress_from_the_convert_panel_runs_through_the_queue_to_an_H264_MP4_near_its_target_size()
    {
        // The bundled build's software encoders work here; the hardware ones find no GPU.
        var probe = await EncoderProbe.ProbeAsync(media.Paths, "test-env");
        // The exact list depends on the bundled ffmpeg build and on the machine having no usable
        // GPU; the assertion fails wherever either differs.
        Assert.Equal(["libopenh264", "libkvazaar"], probe.Entries.Where(e => e.Works).Select(e => e.FfmpegName));

        // A source bitrate of 2000k makes a file large enough for a 50 percent target to be
        // measured.
        var source = await Probe(media.Make("big.mp4",
            "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=25:duration=4", "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-c:v", "libx264", "-b:v", "2000k", "-c:a", "aac", "-shortest"));
        // Ratio mode at 50 percent, with TargetHeight cleared from the factory default.
        var panel = ConvertPanelSettings.FactoryDefault with
        {
            Mode = ConvertMode.Reencode, TargetMode = ReencodeTargetMode.Ratio, RatioPercent = 50, TargetHeight = null,
        };
        var request = new ConvertRequest(source, panel.ToPreset(fastStart: true), output);

        // As ConvertViewModel.Start enqueues it and RunJobAsync runs it.
        var queue = new ConvertQueue((job, progress, onStarted, ct) =>
            new Converter(media.Paths, media.PathOf("logs")).RunAsync(job.Request, probe, progress, ct, onStarted));
        // JobFinished completes this source; the 60-second WaitAsync stops a hung job from
        // blocking the test run indefinitely.
        var finished = new TaskCompletionSource<QueueJob>();
        queue.JobFinished += finished.SetResult;
        queue.TryEnqueue(request, LocText.Of(() => QueueText.OperationLabel(request)), fromPanel: true);
        var done = await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));

        // The job's output text is the assertion message, so a failure shows what the queue
        // reported.
        Assert.True(done.State == QueueJobState.Succeeded, done.Output.Text);
        Assert.Equal("libopenh264", done.Outcome!.EncoderUsed);
        var result = await Probe(done.Outcome.OutputPath!);
        Assert.Equal(("h264", ".mp4"), (result.PrimaryVideo!.CodecName, Path.GetExtension(result.Path)));
        // Half the source size within five percentage points either way: for a 10 MB source,
        // anything from 4.5 MB to 5.5 MB passes.
        Assert.InRange(new FileInfo(result.Path).Length, source.FileSize * 0.45, source.FileSize * 0.55);
    }

    [Fact]
    public async Task Compress_to_a_size_cap_below_the_practical_minimum_is_refused_before_encoding()
    {
        var source = await Probe(media.Video());
        // A 0.05 MB cap is below what the converter accepts, so the request is refused before any
        // encoding and no file is written.
        var preset = new ConvertPreset { Mode = ConvertMode.Reencode, TargetMode = ReencodeTargetMode.CapMB, CapMB = 0.05 };

        var outcome = await Run(new ConvertRequest(source, preset, output));

        Assert.Equal(ConvertErrorKind.InvalidRequest, outcome.ErrorKind);
        Assert.Empty(Directory.GetFiles(output));
    }

    [Fact]
    public async Task Reencode_falls_back_to_the_next_encoder_when_one_cannot_open()
    {
        // A probe that (wrongly) passed NVENC and OpenH264: NVENC cannot open here, so the run moves on
        // to OpenH264, which finishes the job.
        var encoders = new EncoderProbeResult("test", DateTime.UtcNow,
            [new("h264_nvenc", true, null), new("libopenh264", true, null)]);
        var source = await Probe(media.Video());

        var outcome = await Run(new ConvertRequest(source, new ConvertPreset { Mode = ConvertMode.Reencode }, output), encoders);

        Assert.Equal(ConvertStatus.Succeeded, outcome.Status);
        Assert.Equal("libopenh264", outcome.EncoderUsed);
        // A note names OpenH264, which records that the run moved to the second encoder.
        Assert.Contains(outcome.Notes, n => n.ToString().Contains("OpenH264"));
    }

    [Fact]
    public async Task Encoder_probe_is_cached_per_environment_key()
    {
        // Two cache instances on the same file: the second must read what the first stored,
        // showing the result persists on disk.
        var cache = new EncoderProbeCache(media.PathOf("cache/encoder-probe.json"));
        // The key combines the ffmpeg version with a GPU description; appending text to it, as
        // below, makes a different key.
        var key = EncoderProbe.BuildEnvironmentKey(await EncoderProbe.FfmpegVersionAsync(media.Paths), "gpu-unknown");

        var (first, firstCached) = await cache.GetOrProbeAsync(media.Paths, key, forceRefresh: false);
        var (second, secondCached) = await new EncoderProbeCache(media.PathOf("cache/encoder-probe.json")).GetOrProbeAsync(media.Paths, key, false);
        var (_, otherCached) = await cache.GetOrProbeAsync(media.Paths, key + "-new-driver", false);

        Assert.False(firstCached);
        Assert.True(secondCached);
        Assert.Equal(first.Entries, second.Entries);
        // A changed key is a miss even though the file holds an entry, so a new driver brings a
        // fresh probe.
        Assert.False(otherCached);
    }
}
