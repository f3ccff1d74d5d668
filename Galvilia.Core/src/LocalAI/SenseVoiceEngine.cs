using System.Diagnostics;
using SherpaOnnx;

namespace Galvilia.Core.LocalAI;

/// <summary>
/// SenseVoice on sherpa-onnx (CPU). Silero VAD cuts the audio into speech stretches; each stretch
/// is decoded on its own and becomes one segment, with the language the model tagged it with.
/// </summary>
public static class SenseVoiceEngine
{
    private const int SampleRate = 16000;
    // Silero VAD's window at 16 kHz.
    private const int Window = 512;

    /// <summary>The languages the model knows; "auto" lets it tag each stretch itself.</summary>
    public static IReadOnlyList<string> SupportedLanguages { get; } = ["auto", "zh", "yue", "en", "ja", "ko"];

    /// <summary>Returns the language most stretches were tagged with, or the requested one when none was.</summary>
    public static string? Run(TranscribeJob job, float[] samples, Action<WorkerMessage> send, TextWriter diag)
    {
        foreach (var path in new[] { job.ModelPath, job.TokensPath, job.VadPath })
            if (path is null || !File.Exists(path)) throw new FileNotFoundException("sensevoice file missing", path);

        var stopwatch = Stopwatch.StartNew();
        var config = new OfflineRecognizerConfig();
        config.ModelConfig.SenseVoice.Model = job.ModelPath;
        config.ModelConfig.SenseVoice.Language = SupportedLanguages.Contains(job.Language) ? job.Language : "auto";
        // Inverse text normalization gives punctuation and digits.
        config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
        config.ModelConfig.Tokens = job.TokensPath!;
        config.ModelConfig.NumThreads = job.Threads;
        config.ModelConfig.Provider = "cpu";
        using var recognizer = new OfflineRecognizer(config);

        var vadConfig = new VadModelConfig();
        vadConfig.SileroVad.Model = job.VadPath!;
        vadConfig.SileroVad.Threshold = 0.5f;
        vadConfig.SileroVad.MinSilenceDuration = 0.3f;
        vadConfig.SileroVad.MinSpeechDuration = 0.25f;
        // Long stretches are cut so one subtitle line never spans half a minute.
        vadConfig.SileroVad.MaxSpeechDuration = 8f;
        vadConfig.SileroVad.WindowSize = Window;
        vadConfig.SampleRate = SampleRate;
        using var vad = new VoiceActivityDetector(vadConfig, 60);
        diag.WriteLine($"sensevoice loaded in {stopwatch.Elapsed.TotalSeconds:0.0}s");
        send(new() { Type = "loaded", Runtime = "cpu" });

        var languages = new Dictionary<string, int>();
        int count = 0;
        void Drain()
        {
            while (!vad.IsEmpty())
            {
                var speech = vad.Front();
                using var stream = recognizer.CreateStream();
                stream.AcceptWaveform(SampleRate, speech.Samples);
                recognizer.Decode(stream);
                var text = stream.Result.Text.Trim();
                var language = SherpaLang.Of(stream);
                vad.Pop();
                if (text.Length == 0) continue;
                if (language.Length > 0) languages[language] = languages.GetValueOrDefault(language) + 1;
                count++;
                double start = speech.Start / (double)SampleRate;
                send(new()
                {
                    Type = "segment", Start = start, End = start + speech.Samples.Length / (double)SampleRate,
                    Text = text, Language = language.Length > 0 ? language : null,
                });
            }
        }

        for (int offset = 0; offset < samples.Length; offset += Window)
        {
            vad.AcceptWaveform(samples[offset..Math.Min(samples.Length, offset + Window)]);
            Drain();
            // One progress line per ~10 s of audio is plenty.
            if (offset % (SampleRate * 10) < Window)
                send(new() { Type = "progress", Value = (double)offset / samples.Length });
        }
        vad.Flush();
        Drain();
        diag.WriteLine($"sensevoice: {count} segments in {stopwatch.Elapsed.TotalSeconds:0.0}s");
        return languages.Count > 0
            ? languages.MaxBy(l => l.Value).Key
            : job.Language == "auto" ? null : job.Language;
    }
}
