// Stand-in for the BreezeWhisper companion program's local service (contract v1, normally on 127.0.0.1:7860):
// GET v1/capability, POST v1/transcribe, GET v1/jobs/{id}, POST v1/jobs/{id}/cancel, POST v1/translate — the
// paths BreezeWhisperClient uses. A transcription job reads the WAV the client hands over by path and writes one
// line for every 1.5 s of it (rounded); translations are the text tagged with the target language.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Stubs.Servers;

public sealed class BreezeWhisperService : StubServer
{
    /// <summary>Contract versions the capability lists; [2] makes the service look like another generation.</summary>
    public int[] ContractVersions { get; set; } = [1];
    /// <summary>Models reported as downloaded; a job for another reported model fails with modelUnavailable.</summary>
    public string[] ReadyModels { get; set; } = ["large-v3-turbo"];
    /// <summary>Polls a job answers "transcribing" before it ends.</summary>
    public int PollsPerJob { get; set; } = 2;
    /// <summary>Ids of the jobs the client cancelled.</summary>
    public ConcurrentBag<string> Cancelled { get; } = [];

    static readonly string[] Models = ["large-v3-turbo", "medium"];
    static readonly string[] Hymt2Languages = ["zh-CN", "zh-TW", "en", "ja", "ko", "es", "fr", "de", "ru", "it", "th", "sv"];

    sealed class Job
    {
        public required string Id, Model, Language, Status;
        public double Seconds;
        public int Polls;
        public string? ErrorCode, ErrorMessage;
    }

    readonly ConcurrentDictionary<string, Job> jobs = new();

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath.Trim('/');
        var parts = path.Split('/');
        switch (request.HttpMethod, parts)
        {
            case ("GET", ["v1", "capability"]):
                await WriteJsonAsync(response, Capability());
                return;
            case ("POST", ["v1", "transcribe"]):
                await TranscribeAsync(JsonNode.Parse(await ReadBodyAsync(request))!, response);
                return;
            case ("GET", ["v1", "jobs", var id]) when jobs.TryGetValue(id, out var job):
                Advance(job);
                await WriteJsonAsync(response, Snapshot(job));
                return;
            case ("POST", ["v1", "jobs", var id, "cancel"]) when jobs.TryGetValue(id, out var job):
                if (job.Status is "queued" or "transcribing") job.Status = "cancelled";
                Cancelled.Add(id);
                await WriteJsonAsync(response, Snapshot(job));
                return;
            case ("POST", ["v1", "translate"]):
                await TranslateAsync(JsonNode.Parse(await ReadBodyAsync(request))!, response);
                return;
            default:
                await WriteJsonAsync(response, Error("notFound", $"{request.HttpMethod} /{path}"), 404);
                return;
        }
    }

    object Capability() => new
    {
        contractVersion = ContractVersions.Max(),
        app = "BreezeWhisper",
        supportedContractVersions = ContractVersions,
        isPro = true,
        requiresPro = false,
        defaultModel = Models[0],
        modelReady = ReadyModels.Contains(Models[0]),
        transcribeModels = Models.Select(m => new { engine = "whisper", model = m, ready = ReadyModels.Contains(m), available = true }),
        recognitionLanguages = new[] { "auto", "zh", "en", "ja" },
        supportsWordTimestamps = true,
        supportsZhVariant = true,
        supportsTranslateJob = true,
        translationEngines = new[] { "hymt2" },
        hymt2Ready = true,
        hymt2Languages = Hymt2Languages,
    };

    static object Error(string code, string message, int contractVersion = 1) =>
        new { contractVersion, status = "failed", errorCode = code, errorMessage = message };

    async Task TranscribeAsync(JsonNode body, HttpListenerResponse response)
    {
        if (Int(body, "contractVersion") is not 1)
        {
            await WriteJsonAsync(response, Error("unsupportedContractVersion", "contract v1 only"), 400);
            return;
        }
        var audio = Str(body, "audioPath");
        if (audio is null || !File.Exists(audio) || new FileInfo(audio).Length <= 44)
        {
            await WriteJsonAsync(response, Error("audioUnreadable", $"cannot read {audio}"), 400);
            return;
        }
        var model = Str(body, "model") ?? Models[0];
        var job = new Job
        {
            Id = Guid.NewGuid().ToString("N"),
            Model = model,
            Language = Str(body, "languageHint") ?? "en",
            Status = "queued",
            // 16 kHz mono PCM16 after the 44-byte header, the format the client extracts.
            Seconds = (new FileInfo(audio).Length - 44) / 32000.0,
        };
        if (!ReadyModels.Contains(model))
            (job.Status, job.ErrorCode, job.ErrorMessage) = ("failed", "modelUnavailable", $"model {model} is not downloaded");
        jobs[job.Id] = job;
        await WriteJsonAsync(response, Snapshot(job), 202);
    }

    void Advance(Job job)
    {
        if (job.Status is not ("queued" or "transcribing")) return;
        job.Status = ++job.Polls > PollsPerJob ? "succeeded" : "transcribing";
    }

    object Snapshot(Job job)
    {
        var done = job.Status == "succeeded";
        var lines = Math.Max(1, (int)Math.Round(job.Seconds / 1.5));
        return new
        {
            contractVersion = 1,
            jobID = job.Id,
            status = job.Status,
            phase = job.Status == "queued" ? "queued" : "transcribing",
            fraction = done ? 1.0 : Math.Min(1.0, (double)job.Polls / (PollsPerJob + 1)),
            engine = "whisper",
            model = job.Model,
            language = job.Language,
            segments = done
                ? Enumerable.Range(0, lines).Select(i => Segment(i, Math.Min(job.Seconds, (i + 1) * 1.5), job.Language))
                : null,
            errorCode = job.ErrorCode,
            errorMessage = job.ErrorMessage,
        };
    }

    static object Segment(int i, double end, string language)
    {
        var start = i * 1.5;
        // Every second line ends a sentence, so sentence merging has something to join.
        var words = new[] { "line", (i + 1).ToString(), i % 2 == 1 ? "ends." : "and" };
        var step = (end - start) / words.Length;
        return new
        {
            start, end, language,
            text = string.Join(' ', words),
            words = words.Select((w, k) => new { start = start + k * step, end = start + (k + 1) * step, text = w }),
        };
    }

    async Task TranslateAsync(JsonNode body, HttpListenerResponse response)
    {
        var target = Str(body, "targetLanguage") ?? "";
        if (!Hymt2Languages.Contains(target))
        {
            await WriteJsonAsync(response, Error("badRequest", $"unsupported target {target}"), 400);
            return;
        }
        var texts = body["texts"]!.AsArray().Select(t => t?.GetValue<string>() ?? "").ToList();
        // A line with nothing to translate (no letter or digit) comes back as null, as the service reports
        // entries the model could not translate.
        var translations = texts.Select(t => t.Any(char.IsLetterOrDigit) ? $"[{target}] {t}" : null).ToList();
        await WriteJsonAsync(response, new
        {
            contractVersion = 1,
            status = "succeeded",
            engine = "hymt2",
            model = "Hy-MT2-1.8B",
            translations,
            failedCount = translations.Count(t => t is null),
        });
    }

    static string? Str(JsonNode node, string name) =>
        node[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static int? Int(JsonNode node, string name) =>
        node[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
}
