/*
 * Groups everything the batch engine needs from its environment into one object built with init
 * properties. These include the ffmpeg paths, log folder, fonts, encoder probing, the credential
 * store and translation callback, and optional hooks. Required members must be supplied at
 * construction. The others default to free-space lookup, the shared language identifier, sleep
 * prevention, and fast start and pro access both allowed.
 */
using Galvilia.Core.Encoders;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

/// <summary>批处理引擎依赖的外部服务。</summary>
public sealed class BatchServices
{
    public required FfmpegPaths Paths { get; init; }
    public required string LogDirectory { get; init; }
    public required Func<EncoderProbeResult> Encoders { get; init; }
    public required SubtitleFontOption Font { get; init; }
    public IReadOnlyList<SubtitleFontOption> Fonts { get; init; }
    public required string FontsDir { get; init; }

    public required ITranslationCredentialStore Credentials { get; init; }
    public required Func<IReadOnlyList<SubtitleCue>, TranslationRequest, IProgress<TranslationProgress>, CancellationToken, Task<TranslationRunResult>> Translate { get; init; }

    public Action<string>? Log { get; init; }
    public Func<string, long?> FreeSpace { get; init; } = BatchSubtitleManager.AvailableFreeSpace;
    /// <summary>
    /// Unlike the other members, this can be assigned after construction.
    /// </summary>
    public IBatchRecognizer? Recognizer { get; set; }
    public ILanguageIdentifier Language { get; init; } = LinguaLanguageIdentifier.Shared;
    public Func<bool> FastStart { get; init; } = () => true;
    public Func<bool> HasProAccess { get; init; } = () => true;
    /// <summary>
    /// Paired with EndPreventSleep.
    /// </summary>
    public Func<bool> BeginPreventSleep { get; init; } = SleepPrevention.Begin;
    public Action EndPreventSleep { get; init; } = SleepPrevention.End;
}
