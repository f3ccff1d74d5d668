/*
 * Keeps every translation provider's credentials in one JSON file, each entry serialized,
 * encrypted with DPAPI under a fixed entropy and stored as Base64 under the provider's key. Load
 * reads and decrypts one entry, while Save reads the whole file, changes one entry and writes it
 * all back, so other providers' entries survive. The listed exception types are caught by both
 * methods and turned into an empty result or false, with the reason in LastError.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Translation;

/// <summary>
/// 翻译服务凭据的存取器：<c>{"version":1,"providers":{"deepl":"&lt;Base64&gt;"}}</c>，
/// 每个服务商一整份凭据（JSON）用 Windows DPAPI 加密后存 Base64，明文只在内存里。
/// </summary>
public sealed class DpapiCredentialStore : ITranslationCredentialStore
{
    /// <summary>与语音转写、授权的密文区分开的 DPAPI 熵。</summary>
    private const string Entropy = "Galvilia.Translation.v1";

    private readonly string filePath;
    public string? LastError { get; private set; }

    public DpapiCredentialStore(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>没有存过时返回 <see cref="TranslationCredentials.Empty"/>；读不出或解不开时也是，原因记在 LastError。</summary>
    public TranslationCredentials Load(TranslationProviderId provider)
    {
        try
        {
            // Cleared up front, so a missing file or entry, which also returns Empty, reads as no
            // error.
            LastError = null;
            if (!File.Exists(filePath)) return TranslationCredentials.Empty;
            var entry = JsonNode.Parse(File.ReadAllText(filePath))?["providers"]?[TranslationProviders.Key(provider)];
            // An entry that is absent or not a string yields Empty without setting LastError.
            if (entry is not JsonValue value || !value.TryGetValue<string>(out var b64)) return TranslationCredentials.Empty;
            var json = Encoding.UTF8.GetString(Dpapi.Unprotect(System.Convert.FromBase64String(b64), Entropy));
            return JsonSerializer.Deserialize<TranslationCredentials>(json) ?? TranslationCredentials.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or CryptographicUnavailableException)
        {
            // The "load: " or "save: " prefix tells which operation the message came from.
            LastError = "load: " + ex.Message;
            return TranslationCredentials.Empty;
        }
    }

    /// <summary>存一个服务商的凭据；全空的凭据删掉这一项。其他服务商的项原样保留。</summary>
    public bool Save(TranslationProviderId provider, TranslationCredentials credentials)
    {
        try
        {
            JsonObject root;
            // A corrupt file is replaced rather than blocking the save.
            try { root = File.Exists(filePath) ? JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch (JsonException) { root = new JsonObject(); }
            // The version is rewritten on every save, whatever the file held before.
            root["version"] = 1;
            if (root["providers"] is not JsonObject providers) root["providers"] = providers = new JsonObject();
            // Each field is trimmed first, so whitespace around pasted keys is never stored; when
            // the trimmed credentials equal Empty, the provider's entry is removed instead of
            // encrypted.
            var trimmed = new TranslationCredentials(credentials.ApiKey.Trim(), credentials.AppId.Trim(), credentials.BaseUrl.Trim(), credentials.Model.Trim());
            if (trimmed == TranslationCredentials.Empty)
                providers.Remove(TranslationProviders.Key(provider));
            else
                providers[TranslationProviders.Key(provider)] = System.Convert.ToBase64String(
                    Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(trimmed), Entropy));
            // The folder must exist before the temporary file can be written beside the target.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // Written beside the target and moved over it, so a failed write keeps the old file.
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicUnavailableException)
        {
            // Only I/O, access and DPAPI-unavailable failures become false; LastError keeps the
            // reason until the next successful save or load.
            LastError = "save: " + ex.Message;
            return false;
        }
    }
}
