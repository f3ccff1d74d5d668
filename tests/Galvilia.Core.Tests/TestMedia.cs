using System.Diagnostics;
using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Tests;

/// <summary>A temp folder laid out the way the program expects (ffmpeg/ffmpeg.exe, ffmpeg/ffprobe.exe beside it,
/// here links to the bundled build's stand-in, stubs/Ffmpeg/ffmpeg, and Debian's ffprobe), with small media made by
/// ffmpeg's lavfi sources.</summary>
public sealed class TestMedia : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("galvilia-test-").FullName;
    public FfmpegPaths Paths { get; }

    /// <summary>stubs/Ffmpeg/ffmpeg in the checkout that holds this build's output.</summary>
    private static readonly string BundledFfmpeg = FindBundledFfmpeg();

    public TestMedia()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "ffmpeg")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "ffmpeg.exe"), BundledFfmpeg);
        File.CreateSymbolicLink(Path.Combine(bin, "ffprobe.exe"), "/usr/bin/ffprobe");
        Paths = FfmpegPaths.Locate(Dir)!;
    }

    private static string FindBundledFfmpeg()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Path.Combine(dir.FullName, "stubs", "Ffmpeg", "ffmpeg") is var script && File.Exists(script))
                return script;
        throw new FileNotFoundException("stubs/Ffmpeg/ffmpeg not found above " + AppContext.BaseDirectory);
    }

    public string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>Runs /usr/bin/ffmpeg with the given arguments and returns the output path.</summary>
    public string Make(string name, params string[] args)
    {
        var output = PathOf(name);
        var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-y" }.Concat(args).Append(output)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(err);
        return output;
    }

    /// <summary>A short H.264 + AAC clip with a keyframe every second.</summary>
    public string Video(string name = "clip.mp4", double seconds = 3) => Make(name,
        "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={seconds}",
        "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
        "-c:v", "libx264", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
