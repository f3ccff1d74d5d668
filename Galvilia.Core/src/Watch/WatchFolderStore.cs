/*
 * Keeps a WatchFolderConfig as indented camel-case JSON in one file, writing through a temporary
 * file that then replaces it. Load never throws: a missing file gives a fresh default config, and
 * unreadable content or a JSON null records LastError and also gives defaults. Save reports
 * failure only through LastError and clears it on success.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvilia.Core.Watch;

/// <summary>
/// watch-folder.v1.json 저장소. JSON은 UTF-8, 이름은 문자열이라 한글도 그대로 보존된다.
/// 쓸 때는 임시 파일 후 교체한다.
/// </summary>
public sealed class WatchFolderStore(string filePath)
{
    public const string FileName = "watch-folder.v1.json";

    public string FilePath { get; } = filePath;

    public string? LastError { get; private set; }

    public WatchFolderConfig Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new WatchFolderConfig();
            var parsed = JsonSerializer.Deserialize<WatchFolderConfig>(File.ReadAllText(FilePath), Json);
            // A file holding the literal null deserializes to null rather than throwing, so it is
            // handled here.
            if (parsed is null) { LastError = "read: empty"; return new WatchFolderConfig(); }
            // 이름이 없거나 잘못된 경로 문자를 담은 역할은 기본값으로 되돌린다.
            return parsed with
            {
                Inbox = Fix(parsed.Inbox, WatchRole.Inbox),
                Processed = Fix(parsed.Processed, WatchRole.Processed),
                Output = Fix(parsed.Output, WatchRole.Output),
                Preset = (parsed.Preset ?? new WatchAction()).Normalized(),
                ProcessedKeys = parsed.ProcessedKeys ?? [],
                FailedKeys = parsed.FailedKeys ?? [],
                ProcessedIds = parsed.ProcessedIds ?? [],
                FailedIds = parsed.FailedIds ?? [],
            };
        }
        catch (Exception ex)
        {
            LastError = "read: " + ex.Message;
            return new WatchFolderConfig();
        }
    }

    /// <summary>
    /// A saved subdirectory is kept only when its name is non-blank and free of invalid file-name
    /// characters; otherwise the role's default name is used with a null second value.
    /// </summary>
    private static WatchSubdirectory Fix(WatchSubdirectory? s, WatchRole role) =>
        s is not null && !string.IsNullOrWhiteSpace(s.Name) && s.Name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? s
            : new WatchSubdirectory(WatchRoles.DefaultName(role), null);

    public void Save(WatchFolderConfig config)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(config, Json));
            // The target file is only touched once the full text is written, so a failed write
            // leaves the previous file as it was.
            File.Move(tmp, FilePath, true);
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = "write: " + ex.Message;
        }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
    };
}
