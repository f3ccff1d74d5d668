using System.Diagnostics;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Services;

/// <summary>
/// Wires Core's local AI to this program: transcription workers are this exe started with
/// <c>--localai-worker</c>, models live in the data folder, and the backend, GPU mode and
/// segmentation come from the settings.
/// </summary>
public static class LocalAIService
{
    public static void Initialize()
    {
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Galvilia.exe");
        LocalTranscriber.WorkerStartInfo = args =>
        {
            var info = new ProcessStartInfo(exe) { WorkingDirectory = AppContext.BaseDirectory };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return info;
        };
        LocalModels.Root = Path.Combine(AppPaths.DataDir, "models");

        var settings = ThemeService.Settings ?? ThemeService.LoadSettings();
        LocalAIBackend.UsesBreezeWhisper = settings.UseBreezeWhisperBackend;
        LocalAIBackend.GpuMode = settings.LocalAIGpuMode;
        RecognitionSegmentations.Current = settings.RecognitionSegmentation;

        LocalModelStore.Shared.Log = message => AppLog.Write("localai", message);
        // Only the Hy-MT2 server keeps a model file open in this process; the recognizers run in workers that end with their job.
        LocalModelStore.Shared.ReleaseEngine = id =>
        {
            if (id == LocalModelId.HyMT2) LlamaServerHost.Shared.Stop();
            return Task.FromResult(true);
        };
        AppLog.Write("localai", $"models={LocalModels.Root} breezeWhisper={LocalAIBackend.UsesBreezeWhisper} gpu={LocalAIGpuModes.Key(LocalAIBackend.GpuMode)}");
    }

    /// <summary>Cancels model downloads still running (what arrived stays for the next start to resume) and ends the
    /// Hy-MT2 server.</summary>
    public static void Shutdown()
    {
        LlamaServerHost.Shared.Stop();
        var store = LocalModelStore.Shared;
        foreach (var id in Enum.GetValues<LocalModelId>())
            if (store.IsDownloading(id)) store.CancelDownload(id);
    }
}
