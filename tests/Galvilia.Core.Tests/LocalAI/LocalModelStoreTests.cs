/*
 * Tests the local model store and downloader against a local mirror server that every download
 * source is pointed at, serving files the tests create. The store test follows the status through
 * a failed size check, a cancelled slow download that keeps its partial file, and a delete. The
 * downloader tests cover resuming from a partial file with a range request and checking SHA-256, a
 * hash mismatch on every source, and falling back when one source lacks the file. Dispose puts the
 * shared static settings back.
 */
using System.Security.Cryptography;
using Galvilia.Core.LocalAI;
using Galvilia.Stubs.Servers;

namespace Galvilia.Core.Tests.LocalAI;

/// <summary>Model store and download against a local mirror (both sources pointed at it) over files the test makes.</summary>
[Collection("LocalAI")]
public sealed class LocalModelStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("galvilia-models-").FullName;
    private readonly ModelMirrorServer mirror;

    public LocalModelStoreTests()
    {
        LocalModels.Root = Path.Combine(dir, "models");
        mirror = new ModelMirrorServer(Path.Combine(dir, "mirror"));
        // BaseAddress is a static override that points every source at the mirror; Dispose sets it
        // back to null.
        LocalModelSources.BaseAddress = new Uri(mirror.BaseUrl);
    }

    /// <summary>Puts a file of <paramref name="size"/> bytes (sparse zeros, or the given bytes) where a source serves it.</summary>
    private void Publish(LocalModelSource source, LocalModelFile file, long size, byte[]? bytes = null)
    {
        // The file is placed at the URL's path for that source, taken relative to the mirror root.
        var path = Path.Combine(mirror.Root, LocalModelSources.Url(source, file.Repo, file.RemotePathOn(source)).AbsolutePath.TrimStart('/'));
        // Made aside and moved in: the server may still be sending the previous file.
        MakeLocal(path + ".new", size);
        // When bytes are given they overwrite the sparse file, and the tests pass size 0 in that
        // case.
        if (bytes is not null) File.WriteAllBytes(path + ".new", bytes);
        File.Move(path + ".new", path, true);
    }

    private static void MakeLocal(string path, long size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        stream.SetLength(size);
    }

    [Fact]
    public async Task Store_DownloadFailsOnWrongSize_CancelKeepsPartial_DeleteClearsIt()
    {
        var store = LocalModelStore.Shared;
        var id = LocalModelId.SenseVoice;
        var files = LocalModels.Files(id);
        var released = new List<LocalModelId>();
        // ReleaseEngine records which models a delete asks to release and reports success by
        // returning true.
        store.ReleaseEngine = m => { released.Add(m); return Task.FromResult(true); };
        Assert.Equal(LocalModelStore.State.NotDownloaded, store.GetStatus(id).State);

        // Both sources serve a file of the wrong length: the download fails with that issue's message.
        foreach (var source in LocalModelSources.All) Publish(source, files[0], files[0].Size - 1);
        // Both sources serving a file one byte short is enough to make DownloadAsync return false.
        Assert.False(await store.DownloadAsync(id));
        var failed = store.GetStatus(id);
        Assert.Equal(LocalModelStore.State.Failed, failed.State);
        Assert.Equal(LocalDownloadIssue.SizeMismatch.Message, failed.Error);

        // Right length, served slowly: cancelling stops the run and keeps what arrived.
        foreach (var source in LocalModelSources.All) Publish(source, files[0], files[0].Size);
        // A 5 ms delay per chunk keeps the download running long enough to observe Downloading and
        // cancel it midway.
        mirror.ChunkDelay = TimeSpan.FromMilliseconds(5);
        var download = store.DownloadAsync(id);
        // The state is expected to read Downloading as soon as DownloadAsync hands back its task,
        // before any await.
        Assert.Equal(LocalModelStore.State.Downloading, store.GetStatus(id).State);
        while (LocalModels.BytesOnDisk(id) < 1 << 20) await Task.Delay(50);
        // Cancelling only after at least 1 MiB (1 << 20 bytes) is on disk ensures there is a
        // partial file to keep.
        store.CancelDownload(id);
        Assert.False(await download);
        // A cancelled download reports NotDownloaded rather than Failed, while its .partial file
        // stays on disk.
        Assert.Equal(LocalModelStore.State.NotDownloaded, store.GetStatus(id).State);
        Assert.True(File.Exists(LocalModels.PartialPath(id, files[0])));

        // Files of the exact lengths count as downloaded; delete releases the engine and removes them.
        foreach (var file in files) MakeLocal(LocalModels.LocalPath(id, file), file.Size);
        Assert.Equal(LocalModelStore.State.Downloaded, store.GetStatus(id).State);
        // DeleteAsync is expected to call ReleaseEngine exactly once with this id, after which
        // BytesOnDisk reads 0.
        Assert.True(await store.DeleteAsync(id));
        Assert.Equal([id], released);
        Assert.Equal(0, LocalModels.BytesOnDisk(id));
        Assert.Equal(LocalModelStore.State.NotDownloaded, store.GetStatus(id).State);
    }

    /// <summary>
    /// Builds a HyMT2-repo file named as given and sized to the bytes, with their real SHA-256 in
    /// hex unless another hash is passed.
    /// </summary>
    private static LocalModelFile TestFile(string name, byte[] bytes, string? sha256 = null) =>
        new(name, bytes.Length, sha256 ?? System.Convert.ToHexString(SHA256.HashData(bytes)), LocalModelRepo.HyMT2, name);

    /// <summary>
    /// A 10 ms retry unit keeps retries short, and Log discards the downloader's messages.
    /// </summary>
    private LocalModelDownloader Downloader() => new() { RetryDelayUnit = TimeSpan.FromMilliseconds(10), Log = _ => { } };

    [Fact]
    public async Task Download_ResumesFromThePartialAndVerifiesTheHash()
    {
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        var file = TestFile("resume.bin", bytes);
        foreach (var source in LocalModelSources.All) Publish(source, file, 0, bytes);
        var target = Path.Combine(dir, "got");
        Directory.CreateDirectory(target);
        // A partial file holding the first 100,000 bytes leads the downloader to request
        // bytes=100000- and append the remaining 200,000.
        File.WriteAllBytes(Path.Combine(target, "resume.bin.partial"), bytes[..100_000]);

        await Downloader().DownloadFilesAsync(target, [file], new LocalDownloadProgress(), CancellationToken.None);

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "resume.bin")));
        Assert.False(File.Exists(Path.Combine(target, "resume.bin.partial")));
        // mirror.Ranges holds the Range header of each request. The test expects no empty entry,
        // meaning no request fetched the file whole.
        Assert.Contains("bytes=100000-", mirror.Ranges);
        Assert.DoesNotContain("", mirror.Ranges);
    }

    [Fact]
    public async Task Download_HashMismatchOnEverySource_FailsAndLeavesNothing()
    {
        var bytes = RandomNumberGenerator.GetBytes(50_000);
        // A hash of 64 zeros does not match the random bytes, so every source fails the check.
        var file = TestFile("bad.bin", bytes, sha256: new string('0', 64));
        foreach (var source in LocalModelSources.All) Publish(source, file, 0, bytes);
        var target = Path.Combine(dir, "got");

        var error = await Assert.ThrowsAsync<LocalModelDownloadException>(() =>
            Downloader().DownloadFilesAsync(target, [file], new LocalDownloadProgress(), CancellationToken.None));

        Assert.Equal(LocalDownloadIssue.HashMismatch, error.Issue);
        Assert.All(error.SourceFailures, f => Assert.Equal(LocalDownloadIssue.HashMismatch, f.Issue));
        // One failure is listed per source, in the order of LocalModelSources.All.
        Assert.Equal(LocalModelSources.All, error.SourceFailures.Select(f => f.Source));
        // Neither a final nor a partial file is left in the target folder after the failure.
        Assert.Empty(Directory.GetFiles(target));
    }

    [Fact]
    public async Task Download_SourceMissingTheFile_UsesTheOther_AndBothMissingIsRejected()
    {
        var bytes = RandomNumberGenerator.GetBytes(20_000);
        var file = TestFile("one.bin", bytes);
        // Only HfMirror has the file, so the other source fails and the download still completes
        // from HfMirror.
        Publish(LocalModelSource.HfMirror, file, 0, bytes);
        var target = Path.Combine(dir, "got");

        await Downloader().DownloadFilesAsync(target, [file], new LocalDownloadProgress(), CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "one.bin")));

        var missing = TestFile("none.bin", bytes);
        var error = await Assert.ThrowsAsync<LocalModelDownloadException>(() =>
            Downloader().DownloadFilesAsync(target, [missing], new LocalDownloadProgress(), CancellationToken.None));
        // With the file on neither source, the reported issue is the 404 rejection.
        Assert.Equal(LocalDownloadIssue.RequestRejected(404), error.Issue);
    }

    public void Dispose()
    {
        LocalModelSources.BaseAddress = null;
        // The store is shared, so ReleaseEngine is reset to one that succeeds without recording
        // anything.
        LocalModelStore.Shared.ReleaseEngine = _ => Task.FromResult(true);
        mirror.Dispose();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
