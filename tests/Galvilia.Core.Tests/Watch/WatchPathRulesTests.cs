/*
 * Checks WatchPathRules' folder resolution, mirroring, containment and move rules against a
 * temporary directory that is deleted after each test. One case goes through WatchFolderManager to
 * show that a file occupying the inbox's default name makes the manager refuse the workspace.
 */
using Galvilia.Core.Watch;

namespace Galvilia.Core.Tests.Watch;

public class WatchPathRulesTests : IDisposable
{
    /// <summary>
    /// A unique temp directory per test instance keeps the tests' files apart.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("galvilia-watch-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void Subfolders_resolve_by_name_and_a_file_holding_the_name_stops_the_workspace()
    {
        Directory.CreateDirectory(Path.Combine(root, "inbox"));
        // A plain file named "out" creates the Conflict case for a subdirectory of that name.
        File.WriteAllText(Path.Combine(root, "out"), "");
        Assert.Equal(new WatchPathRules.Resolution(WatchPathRules.ResolutionKind.Found, Path.Combine(root, "inbox")),
            WatchPathRules.ResolveSubdirectory(root, new WatchSubdirectory("inbox")));
        Assert.Equal(WatchPathRules.ResolutionKind.Absent, WatchPathRules.ResolveSubdirectory(root, new WatchSubdirectory("new")).Kind);
        // A subdirectory name taken by a file is a Conflict, not Absent.
        Assert.Equal(WatchPathRules.ResolutionKind.Conflict, WatchPathRules.ResolveSubdirectory(root, new WatchSubdirectory("out")).Kind);

        // Through the manager: the default inbox name taken by a file refuses the workspace.
        var blocked = Directory.CreateDirectory(Path.Combine(root, "ws")).FullName;
        File.WriteAllText(Path.Combine(blocked, WatchRoles.DefaultName(WatchRole.Inbox)), "");
        // The Probe and Enqueue stubs here only throw or refuse, and no store is given.
        using var watch = new WatchFolderManager(new WatchFolderServices { Probe = (_, _) => throw new IOException(), Enqueue = (_, _) => false }, null);
        // A non-null return is the refusal, and no inbox path is set.
        Assert.NotNull(watch.SetWorkspace(blocked));
        Assert.Null(watch.InboxPath);
    }

    [Fact]
    public void Output_mirrors_the_inbox_layout_and_containment_ignores_case_but_not_prefixes()
    {
        var inbox = Path.Combine(root, "Inbox");
        var output = Path.Combine(root, "Out");
        // The file's folders relative to the inbox, a/b, are recreated under the output root.
        Assert.Equal(Path.Combine(output, "a", "b"), WatchPathRules.MirroredDirectory(Path.Combine(inbox, "a", "b", "c.mp4"), inbox, output));
        // A file outside the inbox goes straight to the output root.
        Assert.Equal(output, WatchPathRules.MirroredDirectory(Path.Combine(root, "elsewhere", "c.mp4"), inbox, output));
        // "Inbox2" only shares a prefix with "Inbox", so it has no relative path.
        Assert.Null(WatchPathRules.RelativeDirectoryComponents(Path.Combine(root, "Inbox2", "c.mp4"), inbox));
        // Differing case still counts as contained.
        Assert.True(WatchPathRules.IsContainedOrEqual(Path.Combine(root, "INBOX", "x"), inbox));
        Assert.False(WatchPathRules.IsContainedOrEqual(Path.Combine(root, "Inbox2"), inbox));
    }

    [Fact]
    public void Moving_never_overwrites_and_an_open_writer_holds_the_file()
    {
        var source = Path.Combine(root, "a.mp4");
        var target = Directory.CreateDirectory(Path.Combine(root, "done")).FullName;
        File.WriteAllText(Path.Combine(target, "a.mp4"), "older");
        // FileShare.None keeps the file held for as long as the writer is open.
        using (var writer = new FileStream(source, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            writer.WriteByte(1);
            Assert.True(WatchPathRules.IsLockedByWriter(source));
        }
        Assert.False(WatchPathRules.IsLockedByWriter(source));

        // An existing a.mp4 in the target makes the move pick a-2.mp4 and leave the older file as
        // it was.
        Assert.Equal(Path.Combine(target, "a-2.mp4"), WatchPathRules.MoveIntoDirectory(source, target, _ => { }));
        Assert.Equal("older", File.ReadAllText(Path.Combine(target, "a.mp4")));
        var log = new List<string>();
        // The source is gone after the first move, so this move returns null and logs one message.
        Assert.Null(WatchPathRules.MoveIntoDirectory(source, target, log.Add));
        Assert.Single(log);
    }
}
