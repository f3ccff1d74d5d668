/*
 * Runs HeadlessConvert.RunAsync as the command line does, with HeadlessServices built by Services
 * so each test can withhold Pro access, the ffmpeg paths or a working encoder probe. The tests pin
 * the exit codes: 0 on success with an output path, 4 for unreadable input, 5 for cancellation and
 * 6 when ffmpeg or the encoder probe is unavailable.
 */
using Galvilia.Core.Encoders;
using Galvilia.Core.Integration;

namespace Galvilia.Core.Tests.Integration;

/// <summary>The command line as CliHost runs it: the services carry what the App hands in
/// (Pro access from its licence service, the shared encoder probe).</summary>
public sealed class HeadlessConvertTests : IDisposable
{
    private readonly TestMedia media = new();

    public void Dispose() => media.Dispose();

    private HeadlessServices Services(bool pro = true, bool ffmpeg = true,
        Func<CancellationToken, Task<EncoderProbeResult>>? encoders = null, Action<double>? progress = null) => new()
    {
        Paths = ffmpeg ? media.Paths : null!,
        LogDirectory = media.PathOf("logs"),
        HasProAccess = () => pro,
        Encoders = encoders ?? (ct => EncoderProbe.ProbeAsync(media.Paths, "cli", ct)),
        Progress = progress,
    };

    /// <summary>
    /// Builds a remux to mkv with a percent of 50 and an optional output folder.
    /// </summary>
    private static LaunchCommand.Headless Remux(string file, string? outDir = null) => new(HeadlessAction.Remux, file, 50, "mkv", outDir);

    [Fact]
    public async Task Remux_exits_0_with_the_output_path()
    {
        var progress = new List<double>();
        // The encoder source throws, so a successful run shows that remux never asks for encoders.
        var services = Services(encoders: _ => throw new InvalidOperationException("a remux never probes encoders"), progress: progress.Add);

        var result = await HeadlessConvert.RunAsync(Remux(media.Video(), media.PathOf("out")), services);

        Assert.Equal(0, result.ExitCode);
        // The output keeps the source name with a -breeze suffix, inside the requested folder.
        Assert.Equal(media.PathOf("out/clip-breeze.mkv"), result.OutputPath);
        Assert.True(File.Exists(result.OutputPath));
        // The last progress report is 1.0.
        Assert.Equal(1.0, progress[^1]);
    }

    [Fact]
    public async Task Unreadable_input_exits_4_even_without_Pro_access()
    {
        var typeScript = media.PathOf("app.ts");
        File.WriteAllText(typeScript, "export const x = 1;");
        var fakeMp4 = media.PathOf("fake.mp4");
        File.WriteAllText(fakeMp4, "not a video");

        // Each of these exits with 4 even without Pro access: a missing file, a name with a
        // non-media extension, a script under .ts, and a folder.
        foreach (var file in new[] { media.PathOf("missing.mp4"), media.PathOf("notes.txt"), typeScript, media.Dir })
            Assert.Equal(4, (await HeadlessConvert.RunAsync(Remux(file), Services(pro: false))).ExitCode);
        // A readable name with unreadable content is found out by the probe.
        Assert.Equal(4, (await HeadlessConvert.RunAsync(Remux(fakeMp4), Services())).ExitCode);
    }

    [Fact]
    public async Task Missing_ffmpeg_exits_6()
        => Assert.Equal(6, (await HeadlessConvert.RunAsync(Remux(media.Video()), Services(ffmpeg: false))).ExitCode);

    [Fact]
    public async Task Cancelled_run_exits_5()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is already cancelled before the run starts.
        Assert.Equal(5, (await HeadlessConvert.RunAsync(Remux(media.Video()), Services(), cts.Token)).ExitCode);
    }

    [Fact]
    public async Task Compress_exits_0_with_the_output_path_and_a_failed_probe_exits_6()
    {
        var compress = new LaunchCommand.Headless(HeadlessAction.Compress, media.Video(), 50, "mp4", null);
        var compressed = await HeadlessConvert.RunAsync(compress, Services());
        Assert.Equal(0, compressed.ExitCode);
        // Without an output folder, the compressed file lands beside the source with a -compressed
        // suffix.
        Assert.Equal(media.PathOf("clip-compressed.mp4"), compressed.OutputPath);
        Assert.True(File.Exists(compressed.OutputPath));

        var probeFails = await HeadlessConvert.RunAsync(compress,
            Services(encoders: _ => throw new InvalidOperationException("ffmpeg -version failed")));
        Assert.Equal(6, probeFails.ExitCode);
    }
}
