/*
 * Keeps one API key in a JSON file under a providers object, DPAPI-encrypted with its own entropy
 * string and stored as Base64. Load parses the file, decrypts the entry and returns the plaintext,
 * or "" on any handled failure. Save re-reads the current JSON so other keys in it survive, then
 * sets or removes the entry and rewrites the whole file. Both methods catch only the listed
 * exception kinds and record the message in LastError.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvilia.Core.Translation;

namespace Galvilia.Core.CloudTranscription;

/// <summary>
/// 语音转写的 API Key 存取器。只认 Windows DPAPI，不支持其他系统。
/// 文件里只存加密后的 Base64，明文只在内存里。
/// </summary>
public sealed class ElevenLabsKeyStore
{
    /// <summary>与翻译密钥区分开的 DPAPI 熵。</summary>
    private const string Entropy = "Galvilia.Transcription.v1";
    private const string ProviderKey = "elevenlabs";

    private readonly string filePath;
    public string? LastError { get; private set; }

    public ElevenLabsKeyStore(string filePath)
    {
        this.filePath = filePath;
    }

    /// <summary>读出明文 key；没有或解不开返回 ""，解不开时原因记在 LastError。</summary>
    public string Load()
    {
        try
        {
            if (!File.Exists(filePath)) return "";
            JsonObject? root = JsonNode.Parse(File.ReadAllText(filePath))?.AsObject();
            JsonNode? k = root?["providers"]?[ProviderKey];
            // A missing entry or a non-string value returns "" without touching LastError.
            if (k is not JsonValue jv || !jv.TryGetValue<string>(out string? b64)) return "";
            byte[] enc = System.Convert.FromBase64String(b64);
            return Encoding.UTF8.GetString(Dpapi.Unprotect(enc, Entropy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or CryptographicUnavailableException)
        {
            LastError = "load: " + ex.Message;
            return "";
        }
    }

    public bool Save(string apiKey)
    {
        try
        {
            JsonObject root;
            // Unparseable or non-object content is replaced by an empty object, so anything else
            // in that file is lost on save.
            try { root = File.Exists(filePath) ? JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch (JsonException) { root = new JsonObject(); }
            root["version"] = 1;
            JsonObject? providers = root["providers"] as JsonObject;
            if (providers is null) root["providers"] = providers = new JsonObject();
            string trimmed = apiKey.Trim();
            // A blank or whitespace-only key deletes the entry instead of encrypting an empty
            // string.
            if (trimmed.Length == 0)
                providers.Remove(ProviderKey);
            else
            {
                byte[] enc = Dpapi.Protect(Encoding.UTF8.GetBytes(trimmed), Entropy);
                providers[ProviderKey] = System.Convert.ToBase64String(enc);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // Writing to a temp file first means a failed write leaves the existing file in place.
            string tmp = filePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            // Only Save clears LastError; a successful Load keeps any earlier message.
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicUnavailableException)
        {
            LastError = "save: " + ex.Message;
            return false;
        }
    }

    /// <summary>日志用脱敏，只留前后各 4 位，短 key 全部遮住。</summary>
    public static string Mask(string key) => key.Length <= 10 ? new string('•', key.Length) : key[..4] + "…" + key[^4..];
}
