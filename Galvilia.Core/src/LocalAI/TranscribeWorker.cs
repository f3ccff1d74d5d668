/*
 * A worker reads a JSON job file and loads raw float samples from the audio path. It picks an
 * engine by name, and that engine streams protocol messages as JSON lines through a shared send
 * callback. Human-readable logs go to a separate diagnostics writer. One camelCase options
 * instance serves both reading the job and writing messages. A successful run ends with a "done"
 * line carrying the language and exit code 0; any exception ends with an "error" line and exit
 * code 2.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Galvilia.Core.LocalAI;

/// <summary>Everything the worker needs. Serialized as JSON into a temp file.</summary>
public sealed record TranscribeJob
{
    public required string Engine { get; init; }       // "whisper" | "sensevoice" | "qwen3"
    public required string ModelPath { get; init; }
    public string? TokensPath { get; init; }            // sherpa engines
    public string? VadPath { get; init; }               // sherpa engines
    public string? AlignerPath { get; init; }           // qwen3
    public string? CrispAsrDir { get; init; }           // qwen3
    public required string AudioPath { get; init; }     // f32le mono 16 kHz
    public string Language { get; init; } = "auto";
    // Use only the plain CPU runtime and no GPU.
    public bool ForceCpu { get; init; }
    // Skip the CPU-runtime fallback when no GPU backend is available.
    public bool GpuOnly { get; init; }
    public bool Greedy { get; init; }
    /// <summary>
    /// Clamps the processor count into 2..8, so 16 cores gives 8 and 1 core gives 2.
    /// </summary>
    public int Threads { get; init; } = Math.Max(2, Math.Min(8, Environment.ProcessorCount));
}

/// <summary>
/// Worker protocol, one JSON object per output line.
/// </summary>
public sealed record WorkerMessage
{
    public required string Type { get; init; }          // loaded | progress | segment | done | error
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Runtime { get; init; }               // whisper backend name, e.g. "Cuda"
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Value { get; init; }                  // 0..1
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Start { get; init; }                  // seconds within the chunk
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? End { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Language { get; init; }               // detected language, or null
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    /// <summary>
    /// With a camelCase naming policy, Type is written as "type", and job files must use camelCase
    /// keys such as "modelPath" to bind.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A malformed line, or one missing the required type, comes back as null instead of throwing,
    /// so a reader can skip lines that are not protocol.
    /// </summary>
    public static WorkerMessage? Parse(string line)
    {
        try { return JsonSerializer.Deserialize<WorkerMessage>(line, Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Worker process entry. The output writer carries protocol lines only; everything
/// else goes to the diagnostics writer.
/// </summary>
public static class LocalTranscribeWorker
{
    public const string Argument = "--localai-worker";

    public static int Run(string jobFile, TextWriter output, TextWriter diagnostics)
    {
        void Send(WorkerMessage m)
        {
            // The lock keeps each line whole if sends arrive from more than one thread, and the
            // flush makes each line visible to the reader immediately.
            lock (output) { output.WriteLine(m.Serialize()); output.Flush(); }
        }
        try
        {
            // A job file containing the JSON literal null deserializes to null; throwing here
            // routes it into the error message path.
            var job = JsonSerializer.Deserialize<TranscribeJob>(File.ReadAllText(jobFile), WorkerMessage.Json)
                      ?? throw new InvalidDataException("empty job");
            var samples = ReadSamples(job.AudioPath);
            // The audio duration assumes 16000 samples per second, so 480000 samples prints 30.0s.
            diagnostics.WriteLine($"job: engine={job.Engine} model={Path.GetFileName(job.ModelPath)} lang={job.Language} " +
                                  $"cpu={job.ForceCpu} greedy={job.Greedy} threads={job.Threads} audio={samples.Length / 16000d:0.0}s");
            var stopwatch = Stopwatch.StartNew();
            string? language = job.Engine switch
            {
                "whisper" => WhisperNetEngine.Run(job, samples, Send, diagnostics),
                "sensevoice" => SenseVoiceEngine.Run(job, samples, Send, diagnostics),
                "qwen3" => CrispAsrEngine.Run(job, samples, Send, diagnostics),
                _ => throw new InvalidDataException("unknown engine " + job.Engine),
            };
            diagnostics.WriteLine($"done in {stopwatch.Elapsed.TotalSeconds:0.0}s, language={language}");
            Send(new() { Type = "done", Language = language });
            return 0;
        }
        catch (Exception error)
        {
            diagnostics.WriteLine("worker failed: " + error);
            // The protocol line gets only the exception type and message; the full exception with
            // its stack trace goes to diagnostics.
            Send(new() { Type = "error", Message = error.GetType().Name + ": " + error.Message });
            return 2;
        }
    }

    static float[] ReadSamples(string path)
    {
        // Chunk files are raw f32le samples.
        var bytes = File.ReadAllBytes(path);
        // Integer division drops trailing bytes that do not form a whole float, so a 10-byte file
        // yields 2 samples and copies 8 bytes.
        var samples = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * sizeof(float));
        return samples;
    }
}

/// <summary>
/// whisper.net / ggml-whisper.
/// </summary>
static class WhisperNetEngine
{
    public static string? Run(TranscribeJob job, float[] samples, Action<WorkerMessage> send, TextWriter diag)
    {
        // GPU runtime first with a CPU fallback, unless the job forces one side.
        RuntimeLibrary[] order = job.ForceCpu
            ? [RuntimeLibrary.Cpu]
            : job.GpuOnly
                ? [RuntimeLibrary.Cuda]
                : [RuntimeLibrary.Cuda, RuntimeLibrary.Cpu];
        // The order is set before the factory is created, and LoadedLibrary is read only after
        // that, so the reported runtime is the one the load actually picked.
        RuntimeOptions.RuntimeLibraryOrder = [.. order];
        var stopwatch = Stopwatch.StartNew();
        // The GPU is disabled only under ForceCpu, so GpuOnly still requests it.
        using var loader = WhisperFactory.FromPath(job.ModelPath, new WhisperFactoryOptions { UseGpu = !job.ForceCpu });
        // The runtime is reported as "?" when no loaded library is recorded.
        var runtime = RuntimeOptions.LoadedLibrary?.ToString() ?? "?";
        diag.WriteLine($"whisper loaded in {stopwatch.Elapsed.TotalSeconds:0.0}s, runtime={runtime}");
        send(new() { Type = "loaded", Runtime = runtime });
        string? language = null;
        int count = 0;
        var builder = loader.CreateBuilder()
            .WithLanguage(string.IsNullOrEmpty(job.Language) ? "auto" : job.Language)
            .WithThreads(job.Threads)
            .WithProgressHandler(p => send(new() { Type = "progress", Value = p / 100.0 }))
            .WithSegmentEventHandler(seg =>
            {
                var text = seg.Text.Trim();
                // Blank segments are neither sent nor counted.
                if (text.Length == 0) return;
                // The first non-empty detected language is kept for the final result, while each
                // segment message still carries its own.
                language ??= string.IsNullOrEmpty(seg.Language) ? null : seg.Language;
                count++;
                send(new()
                {
                    Type = "segment", Start = seg.Start.TotalSeconds, End = seg.End.TotalSeconds,
                    Text = text, Language = seg.Language,
                });
            });
        // Without Greedy, beam search with 5 beams is used; with Greedy, the builder's default
        // sampling applies.
        if (!job.Greedy) builder.WithBeamSearchSamplingStrategy(beam => beam.WithBeamSize(5));
        using var processor = builder.Build();
        processor.Process(samples);
        diag.WriteLine($"whisper: {count} segments in {stopwatch.Elapsed.TotalSeconds:0.0}s");
        // When nothing was detected, the requested language is returned instead, except "auto",
        // which becomes null; so a "de" job with no segments returns "de".
        return language ?? (job.Language == "auto" ? null : job.Language);
    }
}
