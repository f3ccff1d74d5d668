// Stand-in: the model download sources (Hugging Face and its mirror) that LocalModelDownloader fetches from through
// LocalModelSources. A static file server over a folder the test fills: the URL path is the file's path under Root.
// It honours Range (bytes=a- and a-b) with 206 + Content-Range, answers 416 past the end, and can slow its replies
// down (ChunkDelay) so a download is still running when a test cancels it.
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace Galvilia.Stubs.Servers;

public sealed class ModelMirrorServer(string root) : StubServer
{
    public string Root { get; } = root;

    /// <summary>Pause after each 64 KB sent.</summary>
    public TimeSpan ChunkDelay { get; set; }

    /// <summary>The Range header of every file request, in order ("" when it had none).</summary>
    public ConcurrentQueue<string> Ranges { get; } = new();

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = Path.Combine(Root, Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/'));
        if (!File.Exists(path))
        {
            await WriteAsync(response, 404, "Entry not found", "text/plain");
            return;
        }
        await using var file = File.OpenRead(path);
        long length = file.Length, from = 0, to = length - 1;
        var range = request.Headers["Range"] ?? "";
        Ranges.Enqueue(range);
        if (Regex.Match(range, @"^bytes=(\d+)-(\d*)$") is { Success: true } m)
        {
            from = long.Parse(m.Groups[1].Value);
            if (m.Groups[2].Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
            if (from >= length)
            {
                response.Headers["Content-Range"] = $"bytes */{length}";
                await WriteAsync(response, 416, "", "text/plain");
                return;
            }
            response.StatusCode = 206;
            response.Headers["Content-Range"] = $"bytes {from}-{to}/{length}";
        }
        response.ContentType = "application/octet-stream";
        response.ContentLength64 = to - from + 1;
        file.Position = from;
        var buffer = new byte[1 << 16];
        try
        {
            for (long left = to - from + 1; left > 0;)
            {
                int n = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
                await response.OutputStream.WriteAsync(buffer.AsMemory(0, n));
                left -= n;
                if (ChunkDelay > TimeSpan.Zero) await Task.Delay(ChunkDelay);
            }
            response.Close();
        }
        catch (HttpListenerException)
        {
            // The client hung up (a probe that had enough, a cancelled download).
        }
    }
}
