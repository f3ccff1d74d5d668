/*
 * Runs the subtitle features end to end on real media from TestMedia: burning cues into the
 * picture through Converter, muxing them as a soft track, and rendering one cue to an overlay
 * raster. Each test builds its cues from the same two-cue SRT, runs the job, then checks the
 * result by probing the output with MediaProbe or by extracting frames and tracks with ffmpeg. The
 * tests need the DejaVu fonts at FontsDir, and the x264 case also needs /usr/bin/ffmpeg.
 */
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Media;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Tests.Subtitles;

public class SubtitleVideoTests
{
    private const string FontsDir = "/usr/share/fonts/truetype/dejavu";
    /// <summary>
    /// Cue 1 runs from 0.5 s to 2.5 s and cue 2 from 2.5 s to 3.0 s, so the burn test's frame at
    /// 1.5 s falls inside cue 1.
    /// </summary>
    private const string Srt = "1\n00:00:00,500 --> 00:00:02,500\nBurned line\n\n2\n00:00:02,500 --> 00:00:03,000\nSecond\n";
    /// <summary>
    /// An empty encoder list, so the mux runs get no product encoder and must succeed by copying
    /// streams.
    /// </summary>
    private static readonly EncoderProbeResult NoProductEncoders = new("test", DateTime.UtcNow, []);

    /// <summary>
    /// Each call imports the SRT into a new document, so no test sees another test's edits.
    /// </summary>
    private static SubtitleDocument Document()
    {
        var doc = new SubtitleDocument();
        doc.ImportSrt(Srt, "clip.srt");
        return doc;
    }

    [Theory]
    [InlineData(BurnEncoderKind.X264, "libx264")]    // two-pass x264 through an external ffmpeg
    [InlineData(BurnEncoderKind.Gpu, "libopenh264")] // the default kind: no GPU here, so the bundled software encoder
    public async Task Burns_subtitles_through_the_converter(BurnEncoderKind kind, string encoder)
    {
        using var media = new TestMedia();
        var source = await MediaProbe.ProbeAsync(media.Paths, media.Video());
        var external = await ExternalFfmpeg.FindAsync("/usr/bin/ffmpeg", media.Paths.FfmpegExe);
        // The probe result is the failure message, so a missing or unusable ffmpeg shows why.
        Assert.True(external is { Usable: true }, external?.ToString());
        var encoding = kind == BurnEncoderKind.X264
            ? new BurnEncoding(BurnEncoderKind.X264, BurnRateControl.TwoPass, BurnEncoding.DefaultCrf, "ultrafast") { ExternalFfmpeg = external!.Path }
            : BurnEncoding.Default;

        var doc = Document();
        var font = new SubtitleFontOption("dejavu", "DejaVu Sans", false, false, FontFile.TryLoad(Path.Combine(FontsDir, "DejaVuSans.ttf"))!);
        // The ASS is laid out at the source's own width and height, so the text lands where the
        // pixel check looks.
        var ass = SubtitleAssBuilder.Build(doc.AssCues(SubtitleExportMode.OriginalOnly), source.Width, source.Height, new SubtitleAppearance(), font);
        var job = new SubtitleBurnJob(ass, FontsDir, "mp4", null, BitrateMode.Auto, 0, BitrateMode.Auto, 0, true, doc.Cues.Count, "test")
        { Encoding = encoding };
        var request = new ConvertRequest(source, new ConvertPreset { Id = "subtitle.burn", Name = "burn", Mode = ConvertMode.Reencode, FastStart = true },
            Directory.CreateDirectory(media.PathOf("out")).FullName)
        { SubtitleBurn = job, OutputBaseName = "clip-burned", OutputExtension = "mp4" };

        // Unlike the mux tests, this run gets a real encoder probe, because the burn has to
        // re-encode.
        var outcome = await new Converter(media.Paths, media.PathOf("logs")).RunAsync(request, await EncoderProbe.ProbeAsync(media.Paths, "test"));

        Assert.True(outcome.Status == ConvertStatus.Succeeded, $"{outcome.UserMessage}\n{outcome.Detail}");
        Assert.Equal(encoder, outcome.EncoderUsed);
        var burned = await MediaProbe.ProbeAsync(media.Paths, outcome.OutputPath!);
        // Size stays 320x240, so burning does not rescale.
        Assert.Equal(("h264", 320, 240), (burned.PrimaryVideo!.CodecName, burned.Width, burned.Height));
        Assert.True(burned.HasAudio);
        // With 0 decimal places the duration is compared after rounding, so any length that rounds
        // to 3 s passes.
        Assert.Equal(3, burned.DurationSeconds, 0);

        // The text is in the pixels: the bottom band of a frame at 1.5 s differs from the source's.
        static byte[] Band(TestMedia m, string video, string name) =>
            File.ReadAllBytes(m.Make(name, "-ss", "1.5", "-i", video, "-frames:v", "1", "-vf", "crop=320:40:0:200", "-f", "rawvideo", "-pix_fmt", "gray"));
        // The crop keeps the bottom 40 rows starting at y=200, one gray byte per pixel, so each
        // band is 320*40 = 12800 bytes.
        var before = Band(media, source.Path, "before.gray");
        var after = Band(media, outcome.OutputPath!, "after.gray");
        // Text counts as burned when more than 100 pixels differ by over 64 gray levels, which
        // small encoding noise does not reach.
        Assert.True(before.Zip(after).Count(p => Math.Abs(p.First - p.Second) > 64) > 100);
    }

    [Theory]
    [InlineData("mp4", "mov_text", ConvertMode.Remux)]
    [InlineData("mkv", "subrip", ConvertMode.Remux)]
    // A video-mode preset keeps the mux's copy plan: no encoder is needed.
    [InlineData("mkv", "subrip", ConvertMode.Reencode)]
    public async Task Muxes_the_displayed_subtitles_as_a_soft_track(string container, string codec, ConvertMode mode)
    {
        using var media = new TestMedia();
        var source = await MediaProbe.ProbeAsync(media.Paths, media.Video());
        var doc = Document();
        // As SubtitleViewModel.EnqueueMux builds it.
        var request = new ConvertRequest(source, new ConvertPreset
        {
            Id = "subtitle.mux", Name = "mux", Mode = mode, RemuxContainer = container, FastStart = true,
        }, media.Dir)
        {
            SubtitleMux = new SubtitleMuxJob(doc.ExportSrt(SubtitleExportMode.OriginalOnly), container, true, doc.Cues.Count),
            OutputBaseName = "clip-soft",
            OutputExtension = container,
        };

        var outcome = await new Converter(media.Paths, media.PathOf("logs")).RunAsync(request, NoProductEncoders);

        Assert.True(outcome.Status == ConvertStatus.Succeeded, $"{outcome.UserMessage}\n{outcome.Detail}");
        var muxed = await MediaProbe.ProbeAsync(media.Paths, outcome.OutputPath!);
        // Exactly three streams, in this order; index 2 is therefore the subtitle track.
        Assert.Equal(["video", "audio", "subtitle"], muxed.Streams.Select(s => s.CodecType));
        Assert.Equal(codec, muxed.Streams[2].CodecName);
        // Matroska moves every track by the video's codec delay (23 ms here), so times are compared loosely.
        var back = SrtParser.Parse(File.ReadAllText(media.Make("back.srt", "-i", outcome.OutputPath!, "-map", "0:s:0", "-f", "srt")));
        // The cue texts must survive the round trip exactly; only start times get a tolerance.
        Assert.Equal(SrtParser.Parse(Srt).Select(c => c.Text), back.Select(c => c.Text));
        Assert.All(SrtParser.Parse(Srt).Zip(back), p => Assert.Equal(p.First.Start, p.Second.Start, 0.05));
    }

    [Fact]
    public async Task Overlay_renders_a_cue_to_a_transparent_raster_with_its_ink_box_and_caches_it()
    {
        using var media = new TestMedia();
        var font = new SubtitleFontOption("dejavu", "DejaVu Sans", false, false, FontFile.TryLoad(Path.Combine(FontsDir, "DejaVuSans.ttf"))!);
        var renderer = new SubtitleOverlayRenderer(media.Paths, FontsDir);
        var ass = SubtitleAssBuilder.BuildSingle(new AssCue(0, 1, "Overlay", ""), 320, 240, new SubtitleAppearance(), font);
        // The cache is still empty before the first render.
        var key = SubtitleOverlayRenderer.KeyFor(ass, 320, 240);
        Assert.Null(renderer.Cached(key));

        var raster = await renderer.RenderAsync(key, ass, 320, 240, CancellationToken.None);

        // The raster covers the whole 320x240 frame at 4 bytes per pixel (307200 bytes), not just
        // the ink box.
        Assert.Equal(320 * 240 * 4, raster.Rgba.Length);
        Assert.False(raster.IsEmpty);
        // The ink box sits in the lower half of the frame and clear of its left and right edges.
        Assert.True(raster.Top > 120 && raster.Bottom < 240 && raster.Left > 0 && raster.Right < 319, raster.ToString());
        // Byte 3 is the alpha of the top-left pixel, which stays transparent.
        Assert.Equal(0, raster.Rgba[3]);
        // After rendering, the cache returns the very same raster object for the key.
        Assert.Same(raster, renderer.Cached(key));
        // The same ASS at another frame size gets a different key, so rasters are cached per size.
        Assert.NotEqual(key, SubtitleOverlayRenderer.KeyFor(ass, 640, 480));

        var blank = SubtitleAssBuilder.BuildSingle(new AssCue(0, 1, " ", ""), 320, 240, new SubtitleAppearance(), font);
        // A cue of only a space has no ink, so its raster is empty.
        Assert.True((await renderer.RenderAsync("blank", blank, 320, 240, CancellationToken.None)).IsEmpty);
    }
}
