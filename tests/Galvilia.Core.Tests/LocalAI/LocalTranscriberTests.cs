/*
 * Drives LocalTranscriber end to end: each test writes model files under a temp models root,
 * points WorkerStartInfo at the test worker and calls TranscribeVideoAsync, then checks the
 * outcome type, the progress phases reported and the log lines written. The constructor sets
 * process-wide statics (model root, worker start info, GPU mode) and Dispose puts them back, so
 * every test starts from Auto mode with a configured worker. Results depend on the GPU mode: Auto
 * retries a failed GPU run on the CPU, while Gpu and Cpu run once.
 */
using System.Collections.Concurrent;
using Galvilia.Core.BreezeWhisper;
using Galvilia.Core.LocalAI;

namespace Galvilia.Core.Tests.LocalAI;

/// <summary>
/// The LocalAI tests set process-wide settings (model root, download address, server and worker paths, GPU mode), and
/// LlamaServerHost hands its stand-in a port it found free, so they run alone, after the parallel tests.
/// </summary>
[CollectionDefinition("LocalAI", DisableParallelization = true)]
public sealed class LocalAICollection;

/// <summary>
/// LocalTranscriber as the App joins it: WorkerStartInfo starts the worker (here tests/LocalAIWorkerHost in place of
/// Galvilia.exe --localai-worker). No Whisper model can be had here, so the "downloaded" model is a file of the exact
/// length that the worker fails to load.
/// </summary>
[Collection("LocalAI")]
public sealed class LocalTranscriberTests : IDisposable
{
    private readonly TestMedia media = new();
    private readonly ConcurrentQueue<string> log = new();
    /// <summary>
    /// Captured before any test changes CrispAsrDir, so Dispose can restore it after the Qwen3 test
    /// points it at a temp folder.
    /// </summary>
    private readonly string crispAsrDir = LocalTranscriber.CrispAsrDir;

    public LocalTranscriberTests()
    {
        // xUnit builds a new instance per test, so each test gets its own TestMedia folder and
        // models root, and files from one test's Download never show up in another.
        LocalModels.Root = media.PathOf("models");
        LocalTranscriber.WorkerStartInfo = LocalTranscribeWorkerTests.WorkerStartInfo;
        LocalAIBackend.GpuMode = LocalAIGpuMode.Auto;
    }

    /// <summary>
    /// Creates every file LocalModels lists for the model at its local path, with SetLength giving
    /// it exactly file.Size bytes and no real content, so the model counts as downloaded.
    /// </summary>
    private static void Download(LocalModelId id)
    {
        foreach (var file in LocalModels.Files(id))
        {
            var path = LocalModels.LocalPath(id, file);
            // CreateDirectory does nothing when the folder already exists, so calling Download for
            // several models under the same root is fine.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = File.Create(path);
            stream.SetLength(file.Size);
        }
    }

    /// <summary>
    /// Builds a fresh transcriber per call, sends its log into the shared queue and keeps only
    /// phase names. When phases is null, the null-conditional drops every report. Language is
    /// "auto", so the language in the outcome comes from the run, and ZhVariant "zh-TW" is why the
    /// Qwen3 test expects traditional characters.
    /// </summary>
    private Task<TranscribeOutcome> Transcribe(string video, LocalModelId model, List<string>? phases = null) =>
        new LocalTranscriber(media.Paths) { Log = log.Enqueue, ZhVariant = "zh-TW" }
            .TranscribeVideoAsync(video, model, "auto", p => phases?.Add(p.Phase), CancellationToken.None);

    [Fact]
    public async Task Qwen3Model_WorkerLinesBecomeSegmentsInOrder_ChineseConvertedToTraditional()
    {
        Download(LocalModelId.Qwen3Asr);
        // CrispASR's layout with the stand-in (stubs/CrispAsr) as both runtimes.
        var crispAsr = media.PathOf("crispasr");
        // Both runtime folders point at the same test executable, so whichever runtime is chosen
        // runs the same program.
        foreach (var runtime in new[] { "cpu", "vulkan" })
        {
            Directory.CreateDirectory(Path.Combine(crispAsr, runtime));
            File.CreateSymbolicLink(Path.Combine(crispAsr, runtime, "crispasr.exe"), Path.Combine(AppContext.BaseDirectory, "crispasr"));
        }
        // The file only has to exist, so it is written empty.
        File.WriteAllBytes(Path.Combine(crispAsr, "ggml-silero-v6.2.0.bin"), []);
        // Dispose restores the captured value, so later tests see the default folder again.
        LocalTranscriber.CrispAsrDir = crispAsr;
        var phases = new List<string>();

        var outcome = await Transcribe(media.Video(), LocalModelId.Qwen3Asr, phases);

        var ok = Assert.IsType<TranscribeOutcome.Succeeded>(outcome);
        Assert.Equal(("qwen3-asr-1.7b", "zh"), (ok.Model, ok.Language));
        // A 3-second clip gives 2 or 3 one-second segments, depending on how the last partial
        // second is handled.
        Assert.InRange(ok.Segments.Count, 2, 3);
        // Starts must be 0, 1, 2… in order, showing segments keep the order of the worker's output
        // lines.
        Assert.Equal(Enumerable.Range(0, ok.Segments.Count).Select(i => (double)i), ok.Segments.Select(s => s.Start));
        // The pattern uses traditional characters, confirming the conversion set by ZhVariant was
        // applied.
        Assert.All(ok.Segments, s => Assert.Matches(@"^第\d秒聲音電平-\d+分貝$", s.Text));
        Assert.Equal(["extractingAudio", "loadingModel", "transcribing"], phases.Distinct());
        // In Auto mode the first run goes to the GPU (cpu=False) on the vulkan runtime and exits
        // 0, so no CPU rerun happens.
        Assert.Contains(log, l => l.StartsWith("worker exit 0 (cpu=False, runtime=vulkan"));
    }

    [Fact]
    public async Task WorkerCrashInAutoMode_IsRerunOnCpu_ThenFailsWithTheWorkersError()
    {
        Download(LocalModelId.WhisperCppMedium);
        var phases = new List<string>();

        var outcome = await Transcribe(media.Video(), LocalModelId.WhisperCppMedium, phases);

        var failed = Assert.IsType<TranscribeOutcome.Failed>(outcome);
        Assert.Contains("exit code 2: WhisperModelLoadException", failed.Detail);
        // Audio is extracted once; the CPU rerun repeats only model loading and transcribing.
        Assert.Equal(["extractingAudio", "loadingModel", "transcribing", "loadingModel", "transcribing"], phases);
        // The first run has cpu=False, then "GPU run failed" is logged, then a second run with
        // cpu=True. Failed.Detail keeps the second run's exit code and error.
        Assert.Contains(log, l => l.StartsWith("worker exit 2 (cpu=False, runtime=Cpu"));
        Assert.Contains(log, l => l.StartsWith("transcribe: GPU run failed"));
        Assert.Contains(log, l => l.StartsWith("worker exit 2 (cpu=True"));
    }

    [Fact]
    public async Task GpuOnlyAndCpuModes_RunOnce()
    {
        Download(LocalModelId.WhisperCppMedium);
        var video = media.Video();
        // Each forced mode must produce exactly one worker exit line, with cpu matching the mode;
        // the log is cleared between modes so the Single check sees only that mode's run.
        foreach (var (mode, cpu) in new[] { (LocalAIGpuMode.Gpu, "False"), (LocalAIGpuMode.Cpu, "True") })
        {
            LocalAIBackend.GpuMode = mode;
            log.Clear();
            Assert.IsType<TranscribeOutcome.Failed>(await Transcribe(video, LocalModelId.WhisperCppMedium));
            Assert.StartsWith($"worker exit 2 (cpu={cpu},", Assert.Single(log, l => l.StartsWith("worker exit")));
        }
    }

    [Fact]
    public async Task Refuses_UndownloadedModel_TooLittleMemory_NoWorker_NoAudioTrack()
    {
        var video = media.Video();
        // This model is never downloaded in this test, so the transcriber refuses before starting
        // any worker.
        var notDownloaded = Assert.IsType<TranscribeOutcome.Failed>(await Transcribe(video, LocalModelId.WhisperCppLargeV3Turbo));
        Assert.Contains("还没下载", notDownloaded.Message);

        // PhysicalMemoryGB is a replaceable delegate. It is saved and restored in finally, so a
        // failing assert can't leave 8 GB in place for other tests.
        var memory = LocalModels.PhysicalMemoryGB;
        LocalModels.PhysicalMemoryGB = () => 8;
        try
        {
            Download(LocalModelId.WhisperCppLargeV3);
            var tooBig = Assert.IsType<TranscribeOutcome.Failed>(await Transcribe(video, LocalModelId.WhisperCppLargeV3));
            // The failure message equals LocalModels.UnavailableReason, so the user sees the same
            // reason the model list gives.
            Assert.Equal(LocalModels.UnavailableReason(LocalModelId.WhisperCppLargeV3), tooBig.Message);
        }
        finally
        {
            LocalModels.PhysicalMemoryGB = memory;
        }

        Download(LocalModelId.WhisperCppMedium);
        // Only a video stream is encoded, so the transcriber fails at audio extraction with the
        // no-audio-track message.
        var silent = media.Make("silent.mp4", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=10:duration=1", "-c:v", "libx264");
        Assert.Contains("没有音轨", Assert.IsType<TranscribeOutcome.Failed>(await Transcribe(silent, LocalModelId.WhisperCppMedium)).Message);

        // With no worker configured the run fails with a fixed Detail. This check comes last
        // because it clears the worker that the earlier checks need.
        LocalTranscriber.WorkerStartInfo = null;
        Assert.Equal("worker not configured",
            Assert.IsType<TranscribeOutcome.Failed>(await Transcribe(video, LocalModelId.WhisperCppMedium)).Detail);
    }

    /// <summary>
    /// WorkerStartInfo is cleared rather than restored. The constructor of the next test in this
    /// collection sets it again.
    /// </summary>
    public void Dispose()
    {
        LocalTranscriber.WorkerStartInfo = null;
        LocalTranscriber.CrispAsrDir = crispAsrDir;
        LocalAIBackend.GpuMode = LocalAIGpuMode.Auto;
        media.Dispose();
    }
}
