using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Galvilia.Core.BreezeWhisper;

/// <summary>
/// Where BreezeWhisper Pro is installed — public by design.
/// </summary>
public sealed record BreezeWhisperInstall(string ExePath, string Version);

public static class BreezeWhisperDetector
{
    /// <summary>Inno Setup's AppId as laid out in the uninstall registry (no braces). Public by design.</summary>
    public const string UninstallGuid = "c6f819bd-2981-5c45-9dcc-cd8955b42398";
    public const string ExeFileName = "BreezeWhisper Pro.exe";

    /// <summary>Where the registry is read from. Tests drive <see cref="Detect(RegistryReader,Func{string, bool})"/>
    /// with a fake instead — reading the live registry would make them depend on this machine.</summary>
    public delegate string? RegistryReader(RegistryHive hive, RegistryView view, string subKey, string valueName);

    /// <summary>
    /// Looks the companion up by what it registers about itself, never by its executable's name: the same
    /// build ships under a family-brand name somewhere, and that name is private.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static BreezeWhisperInstall? Detect()
        => Detect(ReadRegistry, File.Exists);

    public static BreezeWhisperInstall? Detect(RegistryReader read, Func<string, bool> fileExists)
    {
        var subKey = $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{UninstallGuid}";
        // CurrentUser is probed before LocalMachine, so a per-user install wins over a
        // machine-wide one.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            // Inno writes its own architecture bitness into the key we look it up with, so an app
            // built for the other bitness writes/reads App\Setup in WOW6432Node. Check both — a
            // 32-bit host (ours is) reads the WOW6432Node copy by default, so a per-user 64-bit
            // install looks absent, and a genuinely-installed-but-unreadable speech model downgrades
            // the UI to "not ready" and silently skips transcription.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                var version = read(hive, view, subKey, "DisplayVersion");
                // The InstallLocation candidate comes before the DisplayIcon one. The first
                // candidate that exists on disk wins, and views and hives after it are not read.
                foreach (var candidate in CandidateExes(read, hive, view, subKey))
                {
                    // A blank DisplayVersion gives the record a null Version, so readers of
                    // Version must allow null.
                    if (fileExists(candidate))
                        return new BreezeWhisperInstall(candidate, string.IsNullOrWhiteSpace(version) ? null! : version!.Trim());
                }
            }
        }
        return null;
    }

    private static IEnumerable<string> CandidateExes(RegistryReader read, RegistryHive hive, RegistryView view, string uninstallKey)
    {
        // This is the app's own key, not the uninstall key, so it is read with the hive and view
        // currently being probed.
        var dir = read(hive, view,
            $@"Software\{UninstallGuid}", "InstallLocation");
        // A missing or blank InstallLocation yields nothing, leaving DisplayIcon as the only
        // candidate.
        if (dir is not null && !string.IsNullOrWhiteSpace(dir))
            yield return Path.Combine(dir.Trim().Trim('"'), ExeFileName);

        var icon = read(hive, view, uninstallKey, "DisplayIcon");
        if (icon is not null)
        {
            var fromIcon = ExeFromDisplayIcon(icon);
            if (fromIcon is not null) yield return fromIcon;
        }
    }

    /// <summary>
    /// The most important fallback: the uninstall key is named for the marketing brand, which can differ
    /// from the executable, so the executable has to be discoverable another way. It never looks a
    /// specific name up (that would drag the private brand into this repository yet again).
    /// </summary>
    public static string? ExeFromDisplayIcon(string icon)
    {
        var trimmed = icon.Trim();

        // Drop an icon index suffix such as ",0" or ",-2".
        var comma = trimmed.LastIndexOf(',');
        // Only an integer after the last comma counts as an icon index. A path like "C:\a,b\x.exe"
        // therefore keeps its comma, and comma > 0 means a leading comma is never stripped. For
        // example, "\"C:\App\x.exe\",0" becomes C:\App\x.exe.
        if (comma > 0 && int.TryParse(trimmed[(comma + 1)..], out _))
            trimmed = trimmed[..comma];

        // Quotes are trimmed after the index is removed, because the index sits outside the
        // closing quote.
        trimmed = trimmed.Trim().Trim('"');
        // An icon taken from an .ico or .dll cannot locate the executable, so it yields no
        // candidate.
        if (!trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;

        return trimmed;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadRegistry(RegistryHive hive, RegistryView view, string subKey, string valueName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKey);
            // A value stored as a non-string type, such as a DWORD, reads as null, the same as a
            // missing value.
            return key?.GetValue(valueName) as string;
        }
        // No registry reading rights / key missing / transient hive — each simply means "not installed
        // here", which the caller already handles by probing the next hive and the DisplayIcon fallback.
        catch (Exception e) when (e is System.Security.SecurityException
                                  or UnauthorizedAccessException
                                  or IOException)
        {
            return null;
        }
    }
}

/// <summary>
/// Catches a recognizer's silent failure: a model and language it cannot cope with returns highly
/// repetitive text from the 02:02 hallucination region instead of an error.
/// </summary>
public static class RecognitionSanityCheck
{
    public sealed record Segment(double Start, double End, string Text);

    /// <summary>A 15-second segment replays in under 300 bytes; hundreds is a stuck loop, not speech.</summary>
    public const int MinimumBytes = 200;

    /// <summary>
    /// Genuine speech, including heavy repetition ("net net", "it it it"), compresses at most ~2.68.
    /// The 02:02 hallucination is "inerekranan inerekranan inerekranan…" and compresses at 38.5.
    /// </summary>
    public const double MaximumCompressionRatio = 4.0;

    /// <summary>
    /// A localized message naming the first segment stuck in a repetition loop; null when the result looks sane.
    /// </summary>
    public static string? Problem(IEnumerable<Segment> segments)
    {
        // Only the first offending segment is reported. Later segments are not examined once one
        // fails.
        foreach (var seg in segments)
        {
            var bytes = Encoding.UTF8.GetBytes(seg.Text);
            // Short text is never judged. Below this size, deflate's fixed overhead weighs too
            // much for the ratio to mean anything.
            if (bytes.Length < MinimumBytes) continue;

            var compressed = CompressedLength(bytes);
            // Guards the division below. A zero length is skipped rather than treated as an
            // infinite ratio.
            if (compressed <= 0) continue;

            // Ratio is raw bytes over deflated bytes. For example, 400 bytes that deflate to 20
            // give 20.0, which is above 4.0, so the segment is flagged. If the same 400 bytes
            // deflate to 200, the ratio is 2.0 and the segment passes.
            if ((double)bytes.Length / compressed > MaximumCompressionRatio)
                return Localization.Loc.Lf(
                    "识别结果异常：{0}–{1} 这一段是同一句话大段重复（常见于识别语言判断错误、背景音乐或长时间静音）。结果没有写入，也没有拿去翻译。\n\n可以用 BreezeWhisper 单独打开这个视频检查识别结果，或者自己准备一份同名 SRT 放在视频旁边，再重新导入。",
                    Timestamp(seg.Start), Timestamp(seg.End));
        }
        return null;
    }

    public static double CompressionRatio(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var compressed = CompressedLength(bytes);
        // Any positive compressed length gives a real ratio, so empty text yields 0 rather than a
        // division by zero.
        return compressed > 0 ? (double)bytes.Length / compressed : 0;
    }

    private static int CompressedLength(byte[] bytes)
    {
        using var ms = new MemoryStream();
        // The deflate stream has to be disposed before ms.Length is read, because only disposal
        // flushes the final block. leaveOpen keeps ms readable after that.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(bytes, 0, bytes.Length);
        return (int)ms.Length;
    }

    private static string Timestamp(double seconds)
    {
        // Negative times clamp to 00:00. Minutes do not wrap into hours, so 3725.9 s prints as
        // 62:05.
        var total = Math.Max(0, (int)Math.Floor(seconds));
        return $"{total / 60:00}:{total % 60:00}";
    }
}

/// <summary>The engine and language one transcription uses — public by design.</summary>
public sealed record TranscribeChoice(string Model, string Language);

/// <summary>
/// Reads the recognition picker's contents out of <see cref="BreezeWhisperContract.Capability.TranscribeModels"/>. The
/// engine list is brand-aware (Standard has no large models, Pro keeps them), so a model absent from
/// this run's list is absent from the picker — never offered and then rejected by the engine.
/// </summary>
public sealed class TranscribeOptions
{
    /// <summary>
    /// Everyday spoken audio = SenseVoice: on everyday Japanese speech neither Whisper's best-language
    /// attempt nor any Whisper model returned the spoken Japanese. A different architecture, not a
    /// bigger Whisper.
    /// </summary>
    public const string SenseVoiceEngine = "senseVoice";

    public IReadOnlyList<BreezeWhisperContract.TranscribeModel> Models { get; }
    public IReadOnlyList<string>          Languages { get; }

    /// <summary>What the language drop-down offers while SenseVoice is selected: its own four-language set.</summary>
    public IReadOnlyList<string> SenseVoiceLanguages { get; }
    public string                DefaultModel { get; }

    private TranscribeOptions(
        IReadOnlyList<BreezeWhisperContract.TranscribeModel> models,
        IReadOnlyList<string> languages,
        IReadOnlyList<string> senseVoiceLanguages,
        string defaultModel)
    {
        Models = models;
        Languages = languages;
        SenseVoiceLanguages = senseVoiceLanguages;
        DefaultModel = defaultModel;
    }

    public static TranscribeOptions? From(BreezeWhisperContract.Capability capability)
    {
        var reported = capability.TranscribeModels;
        // With no reported models there is no picker at all. Callers get null rather than an empty
        // list.
        if (reported is not { Count: > 0 }) return null;

        var models = reported.Where(m => m.Available).ToList();
        // Models reported as unavailable are dropped here, so they never reach the picker.
        if (models.Count == 0) return null;

        // An empty or missing language list still offers Auto, so the drop-down is never empty.
        IReadOnlyList<string> languages = capability.RecognitionLanguages is { Count: > 0 } recognitionLanguages
            ? recognitionLanguages
            : ["auto"];
        IReadOnlyList<string> senseVoiceLanguages = capability.SenseVoiceLanguages is { Count: > 0 } senseVoice
            ? senseVoice
            : ["auto"];

        var preferred = capability.DefaultModel;
        // The engine's preferred default is honoured only if it survived the availability filter.
        // Otherwise the first available model becomes the default.
        var defaultModel = preferred is not null && models.Any(m => m.Model == preferred)
            ? preferred
            : models[0].Model;

        return new TranscribeOptions(models, languages, senseVoiceLanguages, defaultModel);
    }

    /// <summary>
    /// Returns the first model with this exact id, or null for an id the engine did not report.
    /// Because of that, LanguagesFor falls back to the general list for an unknown id.
    /// </summary>
    public BreezeWhisperContract.TranscribeModel? Model(string id) => Models.FirstOrDefault(m => m.Model == id);

    /// <summary>Which language codes a model can actually use.</summary>
    public IReadOnlyList<string> LanguagesFor(string model)
        => Model(model)?.Engine == SenseVoiceEngine ? SenseVoiceLanguages : Languages;

    /// <summary>
    /// What the drop-downs hold before any saved choice is restored — never an unanswered box. A remembered
    /// model that this machine still has wins (and stays, per the remember-my-choice rule); language is
    /// left to Auto, the industry default — no-guess: only the recognizer knows the language, and auto
    /// detection no longer borrows English. An earlier build froze a per-model language preference here;
    /// it is already gone so a choice made on it can be returned to Auto.
    /// </summary>
    public TranscribeChoice InitialChoice(TranscribeChoice? remembered)
        => remembered is not null && Model(remembered.Model)?.Ready == true
            ? new TranscribeChoice(remembered.Model, "auto")
            : new TranscribeChoice(DefaultModel, "auto");

    /// <summary>Display name for a model id from the engine list; unknown ids are shown raw, never guessed.</summary>
    public static string DisplayName(string model) => model switch
    {
        "tiny"           => "Whisper Tiny",
        "base"           => "Whisper Base",
        "small"          => "Whisper Small",
        "medium"         => "Whisper Medium",
        "large-v3"       => "Whisper Large v3",
        "large-v3-turbo" => "Whisper Large v3 Turbo",
        // SenseVoice is an entirely different architecture (non-autoregressive encoder + CTC decode),
        // not a size tier of Whisper — it is what an everyday Japanese spec line needs, and the right
        // one for non-English source generally: translation is EN→ZH-Hant only, so a SenseVoice line
        // of any language still localises cleanly downstream.
        "sensevoice"     => "SenseVoice",
        _                => model
    };

    public static string LanguageName(string code)
    {
        if (code == "auto") return Localization.Loc.L("自动检测");
        // An unknown code is shown raw, the same rule DisplayName follows for models.
        if (!LanguageNames.TryGetValue(code, out var names)) return code;

        // Any interface language other than English or Traditional Chinese gets the Simplified
        // Chinese name.
        return Localization.Loc.Code switch
        {
            "en"      => names.English,
            "zh-Hant" => names.TraditionalChinese,
            _         => names.SimplifiedChinese
        };
    }

    private static readonly Dictionary<string, (string SimplifiedChinese, string TraditionalChinese, string English)> LanguageNames = new()
    {
        ["zh"]  = ("中文", "中文", "Chinese"),
        ["yue"] = ("粤语", "粵語", "Cantonese"),
        ["en"]  = ("英语", "英語", "English"),
        ["ja"]  = ("日语", "日語", "Japanese"),
        ["ko"]  = ("韩语", "韓語", "Korean"),
        ["es"]  = ("西班牙语", "西班牙語", "Spanish"),
        ["fr"]  = ("法语", "法語", "French"),
        ["de"]  = ("德语", "德語", "German"),
        ["pt"]  = ("葡萄牙语", "葡萄牙語", "Portuguese"),
        ["ru"]  = ("俄语", "俄語", "Russian"),
        ["ar"]  = ("阿拉伯语", "阿拉伯語", "Arabic"),
        ["hi"]  = ("印地语", "印地語", "Hindi"),
        ["id"]  = ("印尼语", "印尼語", "Indonesian"),
        ["vi"]  = ("越南语", "越南語", "Vietnamese"),
        ["it"]  = ("意大利语", "義大利語", "Italian"),
        ["tr"]  = ("土耳其语", "土耳其語", "Turkish"),
        ["pl"]  = ("波兰语", "波蘭語", "Polish"),
        ["nl"]  = ("荷兰语", "荷蘭語", "Dutch"),
    };
}

/// <summary>
/// Remembers which model transcribes best — nothing else. Deliberately no language: only the recognizer
/// knows the language, so a language memory could only be wrong about it. A model is still a good thing
/// to remember, since there is no sound automatic way to choose one. Stored OUTSIDE the export folder so a
/// local recognition choice is never shared as project data.
/// </summary>
public static class TranscribeChoiceMemory
{
    public static TranscribeChoice? Load(string file)
    {
        try
        {
            // A missing file is the common answer.
            if (!File.Exists(file)) return null;
            // File.Exists answers false on an invalid or inaccessible path rather than throwing,
            // so that case also comes back as null.
            using var document = JsonDocument.Parse(File.ReadAllText(file));

            // Only "model" is read, and the language always restarts at Auto. An empty model
            // string counts as no memory.
            return document.RootElement.TryGetProperty("model", out var model) && (model.GetString() is { Length: > 0 } m)
                ? new TranscribeChoice(m, "auto")
                : null;
        }
        // Unreadable/undecodable memory just means no remembered choice this run; null drives the UI default.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Save(string file, TranscribeChoice choice)
    {
        try
        {
            // The folder is created first so that the very first save on a machine succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temporary = file + ".tmp"; // write-then-rename so an interrupted save can never corrupt it
            // The version field is written alongside the model. Load ignores it and reads only
            // "model".
            File.WriteAllText(temporary, JsonSerializer.Serialize(new { version = 1, model = choice.Model }));
            // overwrite replaces the previous memory in one step. A failed write leaves at most
            // the .tmp file behind, and the old file stays intact.
            File.Move(temporary, file, overwrite: true);
        }
        // A choice that cannot be remembered this run must never fail the import or its diagnostics.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
