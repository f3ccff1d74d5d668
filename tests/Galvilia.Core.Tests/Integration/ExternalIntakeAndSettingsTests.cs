/*
 * Tests how paths coming from outside the app are sorted and how settings persist.
 * ExternalFileIntake.Classify splits dropped paths into files, folders and typed rejections,
 * checking content as well as extension, and RejectionMessage returns dialog text only when
 * nothing was accepted. MediaFolderScanner walks folders for media paths. Each settings store is
 * written through its setters and then read back by a fresh instance on the same file, and a
 * corrupt file must give defaults with LastError set.
 */
using Galvilia.Core.Appearance;
using Galvilia.Core.Batch;
using Galvilia.Core.Convert;
using Galvilia.Core.Encoders;
using Galvilia.Core.Import;
using Galvilia.Core.Integration;
using Galvilia.Core.LocalAI;
using static Galvilia.Core.Integration.ExternalFileIntake;

namespace Galvilia.Core.Tests.Integration;

public sealed class ExternalIntakeAndSettingsTests : IDisposable
{
    private readonly TestMedia media = new();

    public void Dispose() => media.Dispose();

    [Fact]
    public void Dropped_files_and_folders_are_accepted_or_refused_with_a_reason()
    {
        var clip = media.Video();
        // A genuine MPEG-TS stream saved as .ts, the same extension the script file below uses.
        var ts = media.Make("real.ts", "-f", "lavfi", "-i", "testsrc=size=64x64:rate=10:duration=1", "-c:v", "libx264", "-f", "mpegts");
        var typeScript = media.PathOf("app.ts");
        File.WriteAllText(typeScript, "export const x = 1;");
        var text = media.PathOf("notes.txt");
        File.WriteAllText(text, "x");
        var folder = Directory.CreateDirectory(media.PathOf("folder")).FullName;
        // Includes clip again with a trailing slash, a missing file and a blank entry; the
        // expected results show the repeat and the blank entry produce neither a file nor a
        // rejection.
        string[] dropped = [clip, clip + "/", ts, typeScript, text, folder, media.PathOf("gone.mp4"), " "];

        var asMainWindow = Classify(dropped, MediaFolderScanner.ReadableExtensions, allowDirectories: true);
        Assert.Equal([clip, ts], asMainWindow.Files);
        Assert.Equal([folder], asMainWindow.Folders);
        // Rejections keep input order: app.ts fails on its content, notes.txt on its extension,
        // gone.mp4 for not existing.
        Assert.Equal([RejectionKind.NotMediaContent, RejectionKind.UnsupportedExtension, RejectionKind.Missing],
            asMainWindow.Rejections.Select(r => r.Kind));
        Assert.Null(RejectionMessage(asMainWindow)); // something opened, so no dialog

        // With folders disallowed, the folder becomes a Directory rejection, and with nothing
        // accepted the message names the refused files.
        var noFolders = Classify([folder, text], MediaFolderScanner.ReadableExtensions, allowDirectories: false);
        Assert.False(noFolders.HasAccepted);
        Assert.Equal([RejectionKind.Directory, RejectionKind.UnsupportedExtension], noFolders.Rejections.Select(r => r.Kind));
        Assert.Contains("notes.txt", RejectionMessage(noFolders));
    }

    [Fact]
    public void Folder_scan_finds_media_by_extension_and_content_and_honours_skips()
    {
        var root = Directory.CreateDirectory(media.PathOf("library")).FullName;
        var sub = Directory.CreateDirectory(Path.Combine(root, "b-sub")).FullName;
        var skipped = Directory.CreateDirectory(Path.Combine(root, "c-output")).FullName;
        // Each of these holds a single character of text; the media names pass on extension, while
        // code.ts below is kept out by its content.
        foreach (var (dir, name) in new[] { (root, "z.MP4"), (root, "a.mkv"), (root, "readme.txt"), (sub, "s.mp3"), (skipped, "o.mp4") })
            File.WriteAllText(Path.Combine(dir, name), "x");
        File.WriteAllText(Path.Combine(root, "code.ts"), "let x = 1;");
        var exts = MediaFolderScanner.ReadableExtensions;

        // Results come back in name order, and the uppercase .MP4 extension still matches.
        Assert.Equal([Path.Combine(root, "a.mkv"), Path.Combine(root, "z.MP4")],
            MediaFolderScanner.CollectMediaPaths(root, exts, recurse: false, default));
        // Recursion adds b-sub's file after the root's files, and the skip predicate leaves out
        // c-output entirely.
        Assert.Equal([Path.Combine(root, "a.mkv"), Path.Combine(root, "z.MP4"), Path.Combine(sub, "s.mp3")],
            MediaFolderScanner.CollectMediaPaths(root, exts, recurse: true, default, dir => dir == skipped));
        // A folder that does not exist gives null rather than an empty list.
        Assert.Null(MediaFolderScanner.CollectMediaPaths(media.PathOf("no-such-folder"), exts, true, default));

        // Split separates the folders from the files.
        var (folders, files) = MediaFolderScanner.Split([sub, Path.Combine(root, "a.mkv")]);
        Assert.Equal([sub], folders);
        Assert.Equal([Path.Combine(root, "a.mkv")], files);
    }

    [Fact]
    public void Convert_settings_survive_a_restart()
    {
        var file = media.PathOf("data/convert-settings.json");
        var panel = ConvertPanelSettings.FactoryDefault with
        {
            Mode = ConvertMode.Remux, RemuxContainer = "mkv", VideoCodec = VideoCodec.Hevc,
            TargetMode = ReencodeTargetMode.CapMB, CapMB = 40, AudioFormat = AudioExportFormat.Flac,
        };
        var store = new ConvertSettingsStore(file);
        // Several settings are written through separate calls; the new instance below must see all
        // of them.
        store.SaveLastUsed(panel);
        store.AddCustom("Web", panel with { Mode = ConvertMode.AudioOnly });
        store.SetFastStart(false);
        store.SetCompletionAction(CompletionAction.RevealInExplorer);
        store.SetOutputDirectory(media.Dir);

        var reloaded = new ConvertSettingsStore(file);

        Assert.Null(reloaded.LastError);
        // LastUsed is stored in normalized form, so it is compared with panel.Normalized() rather
        // than panel.
        Assert.Equal(panel.Normalized(), reloaded.LastUsed);
        Assert.Equal(store.CustomPresets, reloaded.CustomPresets);
        Assert.False(reloaded.FastStart);
        Assert.Equal(CompletionAction.RevealInExplorer, reloaded.CompletionAction);
        Assert.Equal(media.Dir, reloaded.OutputDirectory);
    }

    [Fact]
    public void App_settings_survive_a_restart_and_a_corrupt_file_falls_back_to_defaults()
    {
        var file = media.PathOf("data/settings.json");
        var store = new AppSettingsStore(file);
        store.SetTheme(ThemeKind.Dark);
        store.SetBatchPanelLayout(BatchPanelLayout.Classic);
        store.SetLocalAIGpuMode(LocalAIGpuMode.Cpu);
        store.SetAutoCheckUpdates(false);
        var checkedAt = new DateTimeOffset(2025, 3, 1, 8, 30, 0, TimeSpan.Zero);
        store.SetLastUpdateCheckUtc(checkedAt);

        var reloaded = new AppSettingsStore(file);
        Assert.Null(reloaded.LastError);
        Assert.Equal((ThemeKind.Dark, BatchPanelLayout.Classic, LocalAIGpuMode.Cpu, false, checkedAt),
            (reloaded.Theme, reloaded.BatchPanelLayout, reloaded.LocalAIGpuMode, reloaded.AutoCheckUpdates, reloaded.LastUpdateCheckUtc));

        // After invalid JSON, the next load records LastError and falls back to SoftGray as the
        // theme.
        File.WriteAllText(file, "{ not json");
        var corrupt = new AppSettingsStore(file);
        Assert.NotNull(corrupt.LastError);
        Assert.Equal(ThemeKind.SoftGray, corrupt.Theme);
    }
}
