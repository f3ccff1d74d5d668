/*
 * Checks the single-instance channel. The first caller to claim a name becomes primary and
 * listens, while later callers get null and forward a serialized request line that reaches the
 * primary's callback. Each test uses a random name suffix, so tests cannot collide with one
 * another or with a running program. Disposing the primary frees the name for the next claimant.
 */
using System.Collections.Concurrent;
using Galvilia.Core.Integration;

namespace Galvilia.Core.Tests.Integration;

public class SingleInstanceChannelTests
{
    /// <summary>
    /// Guid format N gives 32 hex digits with no dashes. The first eight are appended after a dot
    /// to the default base name.
    /// </summary>
    private static string UniqueName() => SingleInstanceChannel.DefaultBaseName() + "." + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void Second_copy_forwards_its_request_to_the_primary()
    {
        var name = UniqueName();
        using var primary = SingleInstanceChannel.TryBecomePrimary(name);
        Assert.NotNull(primary);
        // The name is taken while the primary lives: a second copy cannot become primary.
        Assert.Null(SingleInstanceChannel.TryBecomePrimary(name));

        // BlockingCollection lets the test thread wait, with a timeout, for a line that arrives on
        // the listener's thread.
        var received = new BlockingCollection<string>();
        primary.StartListening(received.Add, _ => { });
        var request = new ExternalRequest(ExternalIntent.Remux, ["/videos/a b.mp4", "/videos/c.mkv"]);
        var pids = new List<int>();

        // The callback receives the server's process id. Primary and forwarder are the same test
        // process here, so both that id and the result's id must equal Environment.ProcessId.
        var result = SingleInstanceChannel.TryForward(name, request.Serialize(), TimeSpan.FromSeconds(10), pids.Add);

        Assert.True(result.Delivered, result.Error);
        Assert.Equal(Environment.ProcessId, result.ServerProcessId);
        Assert.Equal([Environment.ProcessId], pids);
        Assert.True(received.TryTake(out var line, TimeSpan.FromSeconds(5)));
        var parsed = ExternalRequest.TryParse(line!);
        Assert.Equal(request.Intent, parsed!.Intent);
        Assert.Equal(request.Paths, parsed.Paths);

        // The channel keeps serving after the first caller.
        Assert.True(SingleInstanceChannel.TryForward(name, request.Serialize(), TimeSpan.FromSeconds(10), _ => { }).Delivered);
    }

    [Fact]
    public void Forward_without_a_primary_is_not_delivered()
    {
        var result = SingleInstanceChannel.TryForward(UniqueName(), "{}", TimeSpan.FromMilliseconds(300), _ => { });
        Assert.False(result.Delivered);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public void Name_is_free_again_once_the_primary_is_disposed()
    {
        var name = UniqueName();
        SingleInstanceChannel.TryBecomePrimary(name)!.Dispose();
        using var again = SingleInstanceChannel.TryBecomePrimary(name);
        Assert.NotNull(again);
    }
}
