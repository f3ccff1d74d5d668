/*
 * Runs the local transcription worker as a separate process through the test host. The job is
 * written as JSON to a file whose path is passed after LocalTranscribeWorker.Argument. Standard
 * output is split into newline-separated protocol messages, each parsed by WorkerMessage.Parse.
 * The tests check the message types, the exit code 2 on failure, and that something was written to
 * standard error.
 */
using System.Diagnostics;
using System.Text.Json;
using Galvilia.Core.LocalAI;

namespace Galvilia.Core.Tests.LocalAI;

/// <summary>The `--localai-worker JOB` process, hosted by tests/LocalAIWorkerHost the way App.OnStartup hosts it.</summary>
[Collection("LocalAI")]
public sealed class LocalTranscribeWorkerTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("galvilia-worker-").FullName;

    /// <summary>What LocalAIService points LocalTranscriber.WorkerStartInfo at: the App's own exe plus the arguments.</summary>
    internal static ProcessStartInfo WorkerStartInfo(IReadOnlyList<string> args)
    {
        // The host's file name ends in .exe only on Windows. ArgumentList adds each argument
        // separately, so paths containing spaces need no quoting.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "LocalAIWorkerHost.exe" : "LocalAIWorkerHost"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private (int Code, List<WorkerMessage> Lines) Run(TranscribeJob job)
    {
        var jobPath = Path.Combine(dir, "job.json");
        File.WriteAllText(jobPath, JsonSerializer.Serialize(job, WorkerMessage.Json));
        var psi = WorkerStartInfo([LocalTranscribeWorker.Argument, jobPath]);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using var worker = Process.Start(psi)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill up and block the worker.
        var stderr = worker.StandardError.ReadToEndAsync();
        // A line that does not parse stops the test with InvalidDataException instead of being
        // skipped.
        var lines = worker.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => WorkerMessage.Parse(l) ?? throw new InvalidDataException("not a protocol line: " + l)).ToList();
        worker.WaitForExit();
        // After WaitForExit the stderr read has finished. The worker is expected to have written
        // something there in each of these runs.
        Assert.NotEmpty(stderr.Result);
        return (worker.ExitCode, lines);
    }

    private string Audio(int seconds)
    {
        var path = Path.Combine(dir, "audio.f32");
        // At 16,000 four-byte values per second, one second of audio is 64,000 zero bytes.
        File.WriteAllBytes(path, new byte[16000 * 4 * seconds]);
        return path;
    }

    [Fact]
    public void WhisperJobWithAnUnreadableModel_SendsLoadedThenErrorAndExits2()
    {
        var model = Path.Combine(dir, "ggml-medium.bin");
        // A 4096-byte file of zeros exists on disk but is not a loadable model.
        File.WriteAllBytes(model, new byte[4096]);

        // ForceCpu is set, so the loaded line is expected to report the Cpu runtime.
        var (code, lines) = Run(new TranscribeJob { Engine = "whisper", ModelPath = model, AudioPath = Audio(1), ForceCpu = true });

        // The CPU runtime loads (the model itself is read lazily), then the model fails.
        Assert.Equal(2, code);
        Assert.Equal(["loaded", "error"], lines.Select(l => l.Type));
        Assert.Equal("Cpu", lines[0].Runtime);
        Assert.StartsWith("WhisperModelLoadException", lines[1].Message);
    }

    [Fact]
    public void UnknownEngineOrMissingAudio_SendErrorLineAndExit2()
    {
        var model = Path.Combine(dir, "model.bin");
        File.WriteAllBytes(model, [1, 2, 3]);

        // An unknown engine fails before anything loads, so only a single error line comes back.
        var (code, lines) = Run(new TranscribeJob { Engine = "paraformer", ModelPath = model, AudioPath = Audio(1) });
        Assert.Equal(2, code);
        Assert.Equal("error", Assert.Single(lines).Type);
        Assert.Contains("unknown engine paraformer", lines[0].Message);

        (code, lines) = Run(new TranscribeJob { Engine = "whisper", ModelPath = model, AudioPath = Path.Combine(dir, "none.f32") });
        Assert.Equal(2, code);
        // A missing audio file also fails before any loaded line, with a single error naming
        // FileNotFoundException.
        Assert.StartsWith("FileNotFoundException", Assert.Single(lines).Message);
    }

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
