/*
 * Probes a generated clip with MediaProbe, feeds the probe result to Thumbnailer, and checks that
 * bad inputs raise MediaProbeException with a reason.
 */
using Galvilia.Core.Import;
using Galvilia.Core.Media;

namespace Galvilia.Core.Tests.Media;

public sealed class ProbeAndThumbnailTests : IDisposable
{
    private readonly TestMedia media = new();

    public void Dispose() => media.Dispose();

    [Fact]
    public async Task Probed_clip_gets_a_jpeg_thumbnail()
    {
        var info = await MediaProbe.ProbeAsync(media.Paths, media.Video(), default);

        Assert.True(info.HasVideo && info.HasAudio);
        Assert.Equal((320, 240), (info.Width, info.Height));
        // The clip is generated at 3 s by default; the range allows small differences in the
        // probed duration.
        Assert.InRange(info.DurationSeconds, 2.9, 3.2);

        var jpg = media.PathOf("thumb.jpg");
        Assert.True(await Thumbnailer.CreateAsync(media.Paths, info, jpg, default));
        // FF D8 is the JPEG start-of-image marker, so the file is a JPEG, not just any non-empty
        // file.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(jpg)[..2]);
    }

    [Fact]
    public async Task Missing_or_non_media_files_fail_with_a_reason()
    {
        var text = media.PathOf("notes.mp4");
        File.WriteAllText(text, "not a video");

        // A path that doesn't exist and a text file with a video extension must both fail with a
        // non-empty Reason.
        foreach (var file in new[] { media.PathOf("gone.mp4"), text })
        {
            var e = await Assert.ThrowsAsync<MediaProbeException>(() => MediaProbe.ProbeAsync(media.Paths, file, default));
            Assert.False(string.IsNullOrEmpty(e.Reason.ToString()));
        }
    }
}
