// Stand-in: the managed C# wrapper of sherpa-onnx (namespace SherpaOnnx), which is not served as a package here.
// It declares only the members Galvilia.Core calls (SenseVoiceEngine, SherpaLang), with the wrapper's shapes: the
// configs are plain data, and everything that needs the recognizer itself goes to the native C API
// (sherpa-onnx-c-api). That native library is not rebuilt here, so those members throw DllNotFoundException, as the
// real wrapper does when the library is missing.
namespace SherpaOnnx;

public struct OfflineSenseVoiceModelConfig
{
    public string Model;
    public string Language;
    public int UseInverseTextNormalization;
}

public struct OfflineModelConfig
{
    public OfflineSenseVoiceModelConfig SenseVoice;
    public string Tokens;
    public int NumThreads;
    public string Provider;
}

public struct OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig;
}

public struct SileroVadModelConfig
{
    public string Model;
    public float Threshold;
    public float MinSilenceDuration;
    public float MinSpeechDuration;
    public float MaxSpeechDuration;
    public int WindowSize;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
    public int SampleRate;
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; } = "";
}

public sealed class SpeechSegment
{
    /// <summary>First sample of the stretch.</summary>
    public int Start { get; }
    public float[] Samples { get; } = [];
}

public sealed class OfflineStream : IDisposable
{
    /// <summary>The native stream, for calls into the C API.</summary>
    public IntPtr Handle => Native.Missing<IntPtr>();
    public OfflineRecognizerResult Result => Native.Missing<OfflineRecognizerResult>();
    public void AcceptWaveform(int sampleRate, float[] samples) => Native.Missing<bool>();
    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) => Native.Missing<bool>();
    public OfflineStream CreateStream() => Native.Missing<OfflineStream>();
    public void Decode(OfflineStream stream) => Native.Missing<bool>();
    public void Dispose() { }
}

public sealed class VoiceActivityDetector : IDisposable
{
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds) => Native.Missing<bool>();
    public void AcceptWaveform(float[] samples) => Native.Missing<bool>();
    public bool IsEmpty() => Native.Missing<bool>();
    public SpeechSegment Front() => Native.Missing<SpeechSegment>();
    public void Pop() => Native.Missing<bool>();
    public void Flush() => Native.Missing<bool>();
    public void Dispose() { }
}

internal static class Native
{
    public static T Missing<T>() =>
        throw new DllNotFoundException("sherpa-onnx-c-api: the native recognizer is not part of this build");
}
