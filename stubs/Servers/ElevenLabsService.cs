// Stand-in for ElevenLabs' speech-to-text endpoint (POST v1/speech-to-text, multipart, header xi-api-key). It
// checks the key, reads the uploaded Ogg Opus file's length from its last page and answers with one word every
// half second of it (four to a sentence; Simplified Chinese for zh) in ElevenLabs' reply shape; quota and 5xx answers when a test asks.
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace Galvilia.Stubs.Servers;

public sealed class ElevenLabsService : StubServer
{
    /// <summary>The key requests must carry in xi-api-key.</summary>
    public string ApiKey { get; set; } = "";
    /// <summary>Seconds of audio the account may still transcribe; longer uploads get quota_exceeded.</summary>
    public double QuotaSeconds { get; set; } = double.MaxValue;
    /// <summary>Fields of the last accepted request, file excluded.</summary>
    public IReadOnlyDictionary<string, string> LastFields { get; private set; } = new Dictionary<string, string>();

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/v1/speech-to-text")
        {
            await WriteAsync(response, 404, """{"detail":"Not Found"}""");
            return;
        }
        if (request.Headers["xi-api-key"] != ApiKey)
        {
            await WriteJsonAsync(response, Detail("invalid_api_key", "Invalid API key"), 401);
            return;
        }
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        var boundary = request.ContentType?.Split("boundary=").ElementAtOrDefault(1)?.Trim('"');
        var parts = boundary is null ? [] : Multipart(buffer.ToArray(), boundary);
        if (!parts.TryGetValue("file", out var file) || OggSeconds(file) is not { } seconds)
        {
            await WriteJsonAsync(response, new { detail = new[] { new { loc = new[] { "body", "file" }, msg = "unreadable audio", type = "value_error" } } }, 422);
            return;
        }
        if (seconds > QuotaSeconds)
        {
            await WriteJsonAsync(response, Detail("quota_exceeded", $"This request needs {seconds:0} s, {QuotaSeconds:0} s left."), 401);
            return;
        }
        LastFields = parts.Where(p => p.Key != "file").ToDictionary(p => p.Key, p => Encoding.UTF8.GetString(p.Value));
        var words = new List<Word>();
        int count = (int)Math.Floor(seconds / 0.5);
        var language = LastFields.TryGetValue("language_code", out var code) ? code : "eng";
        // Chinese comes back as Simplified characters with no spacing, as Scribe writes Mandarin.
        var chinese = language is "zh" or "zho" or "cmn";
        for (int i = 0; i < count; i++)
        {
            if (i > 0 && !chinese) words.Add(new Word(" ", i * 0.5 - 0.1, i * 0.5, "spacing"));
            var end = i % 4 == 3 ? (chinese ? "。" : ".") : "";
            words.Add(new Word((chinese ? $"第{i + 1}个" : $"word{i + 1}") + end, i * 0.5, i * 0.5 + 0.4, "word"));
        }
        await WriteJsonAsync(response, new
        {
            language_code = language,
            language_probability = 0.98,
            text = string.Concat(words.Select(w => w.text)),
            words,
        });
    }

    sealed record Word(string text, double start, double end, string type, string speaker_id = "speaker_0");

    static object Detail(string status, string message) =>
        new { detail = new { status, message, request_id = Guid.NewGuid().ToString("N") } };

    /// <summary>The named parts of a multipart/form-data body.</summary>
    static Dictionary<string, byte[]> Multipart(byte[] body, string boundary)
    {
        var result = new Dictionary<string, byte[]>();
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        var at = body.AsSpan().IndexOf(marker);
        while (at >= 0)
        {
            var start = at + marker.Length + 2; // past the boundary's CRLF
            var next = start < body.Length ? body.AsSpan(start).IndexOf(marker) : -1;
            if (next < 0) break;
            var part = body.AsSpan(start, next - 2); // the CRLF before the next boundary
            var split = part.IndexOf("\r\n\r\n"u8);
            var headers = Encoding.UTF8.GetString(part[..split]);
            var name = headers.Split("name=").ElementAtOrDefault(1)?.Split(';', '\r')[0].Trim().Trim('"');
            if (name is not null) result[name] = part[(split + 4)..].ToArray();
            at = start + next;
        }
        return result;
    }

    /// <summary>Length of an Ogg Opus file: the last page's granule position less the pre-skip, at 48 kHz.</summary>
    static double? OggSeconds(byte[] ogg)
    {
        var head = ogg.AsSpan().IndexOf("OpusHead"u8);
        var last = ogg.AsSpan().LastIndexOf("OggS"u8);
        if (head < 0 || last < 0 || last + 14 > ogg.Length) return null;
        var preSkip = BinaryPrimitives.ReadUInt16LittleEndian(ogg.AsSpan(head + 10));
        var granule = BinaryPrimitives.ReadInt64LittleEndian(ogg.AsSpan(last + 6));
        return Math.Max(0, granule - preSkip) / 48000.0;
    }
}
