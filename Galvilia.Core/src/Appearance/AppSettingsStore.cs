/*
 * Keeps app-wide preferences in memory and mirrors them to one JSON file. The constructor calls
 * Load once; Load reads each known key on its own, so a key that is missing, has the wrong JSON
 * type or holds an unrecognized string leaves that property at its default. Each setter stores its
 * value and calls Save, and all but SetLastUpdateCheckUtc skip both steps when the value is
 * unchanged. Save rebuilds the whole file from the current properties, writing a temp file and
 * then moving it over the target. Problems are recorded in LastError rather than thrown, and a
 * successful save clears it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvilia.Core.Batch;
using Galvilia.Core.Localization;
using Galvilia.Core.LocalAI;
using Galvilia.Core.Subtitles;

namespace Galvilia.Core.Appearance;

/// <summary>
/// Persists the UI theme, display language and batch-completion notification
/// settings across launches in a small JSON file. Same best-effort semantics
/// as the history store: a missing/corrupt file falls back to defaults;
/// writes are atomic (temp file + move) and failures are non-fatal.
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// Written as "version" on every save; Load never reads it back.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Fixed at construction. Load reads this path, and Save writes a sibling file with ".tmp"
    /// appended before moving it here.
    /// </summary>
    private readonly string filePath;

    /// <summary>Persisted display language selection.</summary>
    public AppLanguage Language { get; private set; } = AppLanguage.System;

    public void SetLanguage(AppLanguage language)
    {
        // Returning on an equal value avoids a disk write for a redundant selection. The other
        // setters repeat this guard, except SetLastUpdateCheckUtc.
        if (Language == language)
        {
            return;
        }

        Language = language;
        Save();
    }

    /// <summary>
    /// Whether a batch run sends a best-effort completion notification.
    /// Default on.
    /// </summary>
    public bool NotifyOnBatchCompletion { get; private set; } = true;

    public void SetNotifyOnBatchCompletion(bool value)
    {
        if (NotifyOnBatchCompletion == value)
        {
            return;
        }

        NotifyOnBatchCompletion = value;
        Save();
    }

    /// <summary>
    /// Whether the startup check asks the update source for a newer release.
    /// Default on; the check itself is throttled by <see cref="LastUpdateCheckUtc"/>.
    /// </summary>
    public bool AutoCheckUpdates { get; private set; } = true;

    public void SetAutoCheckUpdates(bool value)
    {
        if (AutoCheckUpdates == value)
        {
            return;
        }

        AutoCheckUpdates = value;
        Save();
    }

    /// <summary>
    /// How the Batch page lays out its task list. Default Step. Display-only,
    /// like <see cref="Theme"/>.
    /// </summary>
    public BatchPanelLayout BatchPanelLayout { get; private set; } = BatchPanelLayout.Step;

    public void SetBatchPanelLayout(BatchPanelLayout value)
    {
        if (BatchPanelLayout == value)
        {
            return;
        }

        BatchPanelLayout = value;
        Save();
    }

    /// <summary>Read from the settings file; only written when set.</summary>
    public bool UseBreezeWhisperBackend { get; private set; }

    /// <summary>
    /// GPU usage for local AI processing. Defaults to
    /// <see cref="LocalAIGpuMode.Auto"/>; absent / unreadable both keep Auto.
    /// </summary>
    public LocalAIGpuMode LocalAIGpuMode { get; private set; } = LocalAIGpuMode.Auto;

    public void SetLocalAIGpuMode(LocalAIGpuMode value)
    {
        if (LocalAIGpuMode == value)
        {
            return;
        }

        LocalAIGpuMode = value;
        Save();
    }

    /// <summary>
    /// How recognized text is segmented into subtitle lines. Default
    /// <see cref="RecognitionSegmentation.MergeSentences"/>, absent / unreadable
    /// keeps the default.
    /// </summary>
    public RecognitionSegmentation RecognitionSegmentation { get; private set; }
        = RecognitionSegmentation.MergeSentences;

    public void SetRecognitionSegmentation(RecognitionSegmentation value)
    {
        if (RecognitionSegmentation == value)
        {
            return;
        }

        RecognitionSegmentation = value;
        Save();
    }

    /// <summary>UTC time of the last completed check, for the once-a-day throttle.</summary>
    public DateTimeOffset? LastUpdateCheckUtc { get; private set; }

    /// <summary>
    /// No equality guard, so every call rewrites the file, even with an unchanged timestamp.
    /// </summary>
    public void SetLastUpdateCheckUtc(DateTimeOffset value)
    {
        LastUpdateCheckUtc = value;
        Save();
    }

    public ThemeKind Theme { get; private set; } = ThemeKind.SoftGray;

    public string? LastError { get; private set; }

    public AppSettingsStore(string filePath)
    {
        // Assigned before Load because Load reads it.
        this.filePath = filePath;
        Load();
    }

    public void SetTheme(ThemeKind kind)
    {
        if (Theme == kind)
        {
            return;
        }

        Theme = kind;
        Save();
    }

    private void Load()
    {
        JsonObject? obj;
        try
        {
            // A missing file is not an error: LastError stays null and every default stands.
            if (!File.Exists(filePath))
            {
                return;
            }

            var text = File.ReadAllText(filePath);
            // A document that parses but is not an object, such as an array or a bare number,
            // becomes null through the cast and is reported below.
            obj = JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON stops the load with every property still at its
            // default.
            LastError = "read: " + ex.Message;
            return;
        }

        if (obj is null)
        {
            LastError = "read: not a JSON object";
            return;
        }

        // A key with the wrong JSON type fails TryGetValue and is skipped silently. For example,
        // {"theme":"dark","language":5} gives Theme Dark, leaves Language at System and sets no
        // LastError.
        if (obj["notifyOnBatchCompletion"] is JsonValue batchNotify &&
            batchNotify.TryGetValue<bool>(out var notify))
        {
            NotifyOnBatchCompletion = notify;
        }

        if (obj["language"] is JsonValue languageValue &&
            languageValue.TryGetValue<string>(out var languageText))
        {
            var language = AppLanguages.Parse(languageText);
            if (language is not null)
            {
                Language = language.Value;
            }
            else
            {
                // LastError is overwritten by each later problem, so after Load it holds only the
                // last unrecognized key.
                LastError = "read: unknown language key '" + languageText + "', using " +
                    AppLanguages.Key(AppLanguage.System);
            }
        }

        if (obj["autoCheckUpdates"] is JsonValue autoCheck &&
            autoCheck.TryGetValue<bool>(out var check))
        {
            AutoCheckUpdates = check;
        }

        if (obj["useBreezeWhisperBackend"] is JsonValue whisperBackend &&
            whisperBackend.TryGetValue<bool>(out var useBreeze))
        {
            UseBreezeWhisperBackend = useBreeze;
        }

        if (obj["localAIGpuMode"] is JsonValue gpuMode &&
            gpuMode.TryGetValue<string>(out var gpuModeText))
        {
            var mode = LocalAIGpuModes.Parse(gpuModeText);
            if (mode is not null)
            {
                LocalAIGpuMode = mode.Value;
            }
            else
            {
                LastError = "read: unknown localAIGpuMode '" + gpuModeText + "', using auto";
            }
        }

        if (obj["recognitionSegmentation"] is JsonValue segmentation &&
            segmentation.TryGetValue<string>(out var segmentationText))
        {
            var segmentationValue = RecognitionSegmentations.Parse(segmentationText);
            if (segmentationValue is not null)
            {
                RecognitionSegmentation = segmentationValue.Value;
            }
            else
            {
                LastError = "read: unknown recognitionSegmentation '" + segmentationText +
                    "', using mergeSentences";
            }
        }

        // This parses the round-trip "O" text that Save writes. A string that does not parse
        // leaves the value null with no error recorded.
        if (obj["lastUpdateCheckUtc"] is JsonValue checkUtc &&
            checkUtc.TryGetValue<string>(out var checkUtcText) &&
            DateTimeOffset.TryParse(checkUtcText, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var checkedAt))
        {
            LastUpdateCheckUtc = checkedAt;
        }

        if (obj["batchPanelLayout"] is JsonValue panelLayout &&
            panelLayout.TryGetValue<string>(out var panelLayoutText))
        {
            var layoutValue = BatchPanelLayouts.Parse(panelLayoutText);
            if (layoutValue is not null)
            {
                BatchPanelLayout = layoutValue.Value;
            }
            else
            {
                LastError = "read: unknown batch panel layout '" + panelLayoutText + "', using " +
                    BatchPanelLayouts.Key(BatchPanelLayout.Step);
            }
        }

        // Theme is read last, so the early return below skips nothing when the key is absent.
        var themeText = obj["theme"] is JsonValue themeValue &&
                        themeValue.TryGetValue<string>(out var value)
            ? value
            : null;
        if (themeText is null)
        {
            return;
        }

        var kind = ThemeKinds.Parse(themeText);
        if (kind is not null)
        {
            Theme = kind.Value;
        }
        else
        {
            // The message names the fallback key. Theme itself keeps its current value, which
            // during construction is the SoftGray default.
            LastError = "read: unknown theme key '" + themeText + "', using " +
                ThemeKinds.Key(ThemeKinds.Fallback);
        }
    }

    private void Save()
    {
        // The file is rebuilt only from these properties, so any other key in it is dropped on the
        // next save.
        var root = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["theme"] = ThemeKinds.Key(Theme),
            ["language"] = AppLanguages.Key(Language),
            ["notifyOnBatchCompletion"] = NotifyOnBatchCompletion,
            ["autoCheckUpdates"] = AutoCheckUpdates,
            ["batchPanelLayout"] = BatchPanelLayouts.Key(BatchPanelLayout),
        };
        // Written only once a check time exists, converted to UTC and formatted as "O" so Load can
        // parse it back.
        if (LastUpdateCheckUtc is { } checkedAt)
        {
            root["lastUpdateCheckUtc"] = checkedAt.ToUniversalTime().ToString("O");
        }

        // Written only when true. Omitting false round-trips, because an absent key leaves the
        // property false on load. The key otherwise comes only from an existing file, since this
        // class has no setter for it.
        if (UseBreezeWhisperBackend)
        {
            root["useBreezeWhisperBackend"] = true;
        }

        // Enum values are stored as their string keys rather than numbers, so Load accepts only
        // what the Parse helpers recognize.
        root["localAIGpuMode"] = LocalAIGpuModes.Key(LocalAIGpuMode);
        root["recognitionSegmentation"] = RecognitionSegmentations.Key(RecognitionSegmentation);

        try
        {
            // This creates the parent folder on first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temporaryPath = filePath + ".tmp";
            // The full content goes to the temp file first, so a failure mid-write leaves the
            // previous settings file untouched until the move replaces it.
            File.WriteAllText(temporaryPath,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, filePath, overwrite: true);
            // A successful write also clears any message left by Load.
            LastError = null;
        }
        catch (Exception ex)
        {
            // The failure is swallowed and the in-memory value keeps the change. The setting then
            // lasts only for this session, and the file keeps its previous contents.
            LastError = "write: " + ex.Message;
        }
    }
}
