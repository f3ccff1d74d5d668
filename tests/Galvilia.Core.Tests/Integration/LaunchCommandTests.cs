/*
 * Checks LaunchCommand.Parse, which turns the arguments and a working directory into Help,
 * Headless, Gui or Invalid. Relative paths resolve against Cwd, options take their value either as
 * the next argument or inline after =, and malformed or out-of-order arguments give Invalid.
 */
using Galvilia.Core.Integration;

namespace Galvilia.Core.Tests.Integration;

public class LaunchCommandTests
{
    private const string Cwd = "/work/videos";

    [Fact]
    public void Help_switch_gives_help() =>
        Assert.IsType<LaunchCommand.Help>(LaunchCommand.Parse(["--help"], Cwd));

    [Fact]
    public void Headless_options_parse_with_defaults_and_inline_values()
    {
        Assert.Equal(new LaunchCommand.Headless(HeadlessAction.Compress, "/work/videos/a.mp4", 50, "mp4", null),
            LaunchCommand.Parse(["--compress", "a.mp4"], Cwd));
        // Switch names ignore case, the quotes around the path are stripped, and ../out resolves
        // from Cwd to /work/out.
        Assert.Equal(new LaunchCommand.Headless(HeadlessAction.Compress, "/work/videos/a.mp4", 10, "mp4", "/work/out"),
            LaunchCommand.Parse(["--COMPRESS", "\"a.mp4\"", "--percent=10", "--out", "../out"], Cwd));
        // The container value is trimmed, lowercased and loses its leading dot.
        Assert.Equal(new LaunchCommand.Headless(HeadlessAction.Remux, "/work/videos/b.mkv", 50, "mkv", null),
            LaunchCommand.Parse(["--remux", "b.mkv", "--container", " .MKV "], Cwd));
    }

    [Theory]
    [InlineData("--compress", "a.mp4", "--percent", "91")]
    [InlineData("--compress", "a.mp4", "--percent")]
    [InlineData("--compress", "a.mp4", "--container", "mkv")]
    [InlineData("--remux", "a.mp4", "--container", "avi")]
    [InlineData("--remux", "a.mp4", "--out=")]
    [InlineData("--remux", "a.mp4", "b.mp4")]
    [InlineData("--remux")]
    [InlineData("a.mp4", "--compress")]
    [InlineData("--intent=remux")]
    public void Bad_arguments_are_invalid(params string[] args) =>
        Assert.IsType<LaunchCommand.Invalid>(LaunchCommand.Parse(args, Cwd));

    [Fact]
    public void Gui_launch_takes_an_intent_and_resolved_paths()
    {
        Assert.Equal(ExternalIntent.Open, Assert.IsType<LaunchCommand.Gui>(LaunchCommand.Parse([], Cwd)).Intent);
        // Blank paths are dropped, relative ones resolved against Cwd and absolute ones kept.
        var gui = Assert.IsType<LaunchCommand.Gui>(LaunchCommand.Parse(["--intent=compress", "x.mov", " ", "/abs/y.mp4"], Cwd));
        Assert.Equal(ExternalIntent.Compress, gui.Intent);
        Assert.Equal(["/work/videos/x.mov", "/abs/y.mp4"], gui.Paths);
    }
}
