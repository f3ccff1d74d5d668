using Galvilia.Core.CloudTranscription;
using Galvilia.Core.Ffmpeg;

namespace Galvilia.App.Services;

/// <summary>
/// Owns the ElevenLabs key file and hands out transcribers. The key sits in its own file, next to the other per-user data Galvilia keeps.
/// </summary>
public static class ElevenLabsService
{
    /// <summary>
    /// Computed on every access; Store below captures the path once, when the class is first used.
    /// </summary>
    public static string KeysFile => Path.Combine(AppPaths.DataDir, "transcription-keys.json");
    static readonly ElevenLabsKeyStore Store = new(KeysFile);

    public static event Action? KeyChanged;

    public static string LoadKey()
    {
        var key = Store.Load();
        // Load still returns a string on failure, so the error is only logged and the caller sees
        // an empty key.
        if (Store.LastError is { } error)
        {
            AppLog.Write("elevenlabs", "key store: " + error);
        }
        return key;
    }

    /// <summary>
    /// Reads the key store on every call, so it also reflects changes made outside this process.
    /// </summary>
    public static bool HasKey => LoadKey().Length > 0;

    /// <returns>null when the key was stored; otherwise a user-facing reason.</returns>
    public static string? SaveKey(string key)
    {
        if (!Store.Save(key))
        {
            AppLog.Write("elevenlabs", "key store: " + Store.LastError);
            return Store.LastError;
        }
        // A blank key counts as a removal; only the fact is logged, never the key.
        AppLog.Write("elevenlabs", key.Trim().Length == 0 ? "api key removed" : "api key saved");
        KeyChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// The key is read once at creation, so a transcriber created before SaveKey keeps the old key.
    /// </summary>
    public static ElevenLabsTranscriber Create(FfmpegPaths paths) => new(paths, LoadKey())
    {
        BaseUrl = new Uri("https://api.elevenlabs.io/"),
        Log = m => AppLog.Write("elevenlabs", m),
        ZhVariant = BreezeWhisperService.ZhVariant(),
    };
}
