/*
 * Connects the Core BreezeWhisper transcription client to the app. Remembered choices are read
 * from and saved to one JSON file in the app data folder. The client version comes from
 * UpdateService, the Chinese variant follows the current UI language code, and client diagnostics
 * go to the app log.
 */
using Galvilia.Core.BreezeWhisper;

namespace Galvilia.App.Services;

/// <summary>
/// BreezeWhisper（AI 语音转字幕）在应用里的接线：记住的选择、客户端版本号、简繁变体、客户端构造。
/// </summary>
public static class BreezeWhisperService
{
    /// <summary>上次记住的转写选择存放的文件。</summary>
    public static string ChoiceFile => Path.Combine(AppPaths.DataDir, "breezewhisper.json");

    /// <summary>客户端版本号：当前发布版本；取不到就退 <c>0.0.0</c>。</summary>
    public static string ClientVersion => UpdateService.CurrentVersion?.ToString() ?? "0.0.0";

    /// <summary>读出上次记住的转写选择；没有时为 <see langword="null"/>。</summary>
    public static TranscribeChoice? RememberedChoice() => TranscribeChoiceMemory.Load(ChoiceFile);

    /// <summary>
    /// Writes to the same ChoiceFile that RememberedChoice reads, so the two always use one path.
    /// </summary>
    public static void Remember(TranscribeChoice choice) => TranscribeChoiceMemory.Save(ChoiceFile, choice);

    /// <summary>随界面语言变的简体 / 繁体变体。</summary>
    public static string ZhVariant() => BreezeWhisperClient.ZhVariantFor(Galvilia.Core.Localization.Loc.Code);

    /// <summary>构造一个客户端，诊断输出写进应用日志。</summary>
    public static BreezeWhisperClient CreateClient() => new(diag: m => AppLog.Write("breezewhisper", m));
}
