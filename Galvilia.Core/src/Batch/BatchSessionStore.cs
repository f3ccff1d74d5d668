/*
 * Saves the batch page's last folder, file lists, selection, output folder and style settings as
 * one versioned JSON object, and reads them back. Load rejects any version other than
 * CurrentVersion. It then rebuilds each style field from its stored string, using a fresh
 * BatchStyle's value when a field is missing or unparseable, and clamps numeric values into their
 * ranges. Save writes the same keys in the same shape, so its output loads back unchanged. Both
 * methods report the exception types they catch through LastError instead of throwing.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvilia.Core.Subtitles;
using Galvilia.Core.Translation;

namespace Galvilia.Core.Batch;

/// <summary>批量页上次用的设置；JSON 与 Windows 版同一格式</summary>
public sealed class BatchSessionStore
{
    /// <summary>
    /// Location of the JSON file; Save creates its directory, while Load treats a missing file as
    /// an empty session.
    /// </summary>
    private readonly string filePath;

    public BatchSessionStore(string filePath) => this.filePath = filePath;

    /// <summary>当前正式架构</summary>
    public const int CurrentVersion = 1;

    public BatchSession Load()
    {
        // Cleared first so a successful load leaves no message from an earlier call.
        LastError = null;
        // A missing file is not a failure: LastError stays null and the empty session is returned.
        if (!File.Exists(filePath)) return BatchSession.Empty;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject ??
                       throw new JsonException("根节点不是对象");
            // An absent or null "version" reads as 0 and fails the check below. A non-numeric
            // value makes the cast throw, and the catch turns that into an empty session.
            var version = (int?)root["version"] ?? 0;
            if (version != CurrentVersion)
                throw new JsonException($"版本 {root["version"]} 不认识");

            // A missing or non-object "style" becomes an empty object, so every style field below
            // falls back to its default.
            var styleNode = root["style"] as JsonObject ?? new JsonObject();
            // Supplies the fallback for each unreadable field; e.g. "mode": "Bogus" fails
            // Enum.TryParse and takes defaults.Mode.
            var defaults = new BatchStyle();
            // additionalSrt entries that fail to parse are dropped, and duplicates collapse in the
            // set. An empty font becomes null, with no default. minimumDuration is clamped between
            // MinimumDurationMin and MinimumDurationMax, so a value above the maximum becomes the
            // maximum; when absent it stays null.
            var style = new BatchStyle
            {
                Landscape = Layout(styleNode["landscape"], defaults.Landscape),
                Portrait = Layout(styleNode["portrait"], defaults.Portrait),
                Provider = TranslationProviders.Parse((string?)styleNode["provider"]) ?? defaults.Provider,
                TargetLanguageName =
                    ((string?)styleNode["targetLanguage"] is { Length: > 0 } t) ? t : defaults.TargetLanguageName,
                ScriptMode = Enum.TryParse<ChineseScriptConversion.Mode>(
                    (string?)styleNode["scriptMode"], out var sm) ? sm : defaults.ScriptMode,
                Mode = Enum.TryParse<SubtitleExportMode>(
                    (string?)styleNode["mode"], out var m) ? m : defaults.Mode,
                SplitTiming = Enum.TryParse<BatchSplitTiming>(
                    (string?)styleNode["splitTiming"], out var st) ? st : defaults.SplitTiming,
                Container = Enum.TryParse<BatchOutputContainer>(
                    (string?)styleNode["container"], out var oc) ? oc : defaults.Container,
                Naming = Enum.TryParse<BatchNamingStyle>(
                    (string?)styleNode["naming"], out var ns) ? ns : defaults.Naming,
                Location = Enum.TryParse<BatchOutputLocation>(
                    (string?)styleNode["location"], out var ol) ? ol : defaults.Location,
                AdditionalSrtModes = (((styleNode["additionalSrt"] as JsonArray) ?? new JsonArray()))
                    .Select(x => Enum.TryParse<SubtitleExportMode>((string?)x, out var mm) ? mm : (SubtitleExportMode?)null)
                    .Where(x => x != null).Select(x => x!.Value).ToHashSet(),
                FontKey = ((string?)styleNode["font"] is { Length: > 0 } f) ? f : null,
                Emphasis = SubtitleEmphasisStyles.Parse((string?)styleNode["emphasis"]) ?? defaults.Emphasis,
                Quality = Enum.TryParse<BatchVideoQuality>(
                    (string?)styleNode["quality"], out var q) ? q : defaults.Quality,
                SourcePreference = Enum.TryParse<BatchSourcePreference>(
                    (string?)styleNode["sourcePreference"], out var sp) ? sp : defaults.SourcePreference,
                ProcessingOrder = Enum.TryParse<BatchProcessingOrder>(
                    (string?)styleNode["processingOrder"], out var po) ? po : defaults.ProcessingOrder,
                MinimumDurationSeconds = (double?)styleNode["minimumDuration"] is { } minimumDuration
                    ? Math.Clamp(minimumDuration, BatchStyle.MinimumDurationMin, BatchStyle.MinimumDurationMax)
                    : (double?)null
            };
            // Empty folder and customOutputFolder strings are stored in the session as null, the
            // same as absent ones.
            var folder = (string?)root["folder"];
            var files = Strings(root["externalFiles"]);
            var selected = Strings(root["selected"]);
            var output = (string?)root["customOutputFolder"];
            // An absent "includeBurn" reads as true.
            var session = new BatchSession(folder is { Length: > 0 } ? folder : null,
                files, selected, output is { Length: > 0 } ? output : null,
                style, (bool?)root["includeBurn"] ?? true);
            // Windows 设置页默认勾上，旧记录若没有字段不发明从未存在过的关闭状态。
            session = session with { IncludeSubfolders = (bool?)root["includeSubfolders"] ?? true };
            return session;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                   or InvalidOperationException or FormatException)
        {
            // Only these exception types become an empty session plus a message; any other
            // exception propagates to the caller.
            LastError = ex.Message;
            return BatchSession.Empty;
        }
    }

    /// <summary>
    /// Returns true on success. On an IO or access failure it returns false and sets LastError;
    /// other exceptions escape. Null folder values are written as JSON null, which Load reads back
    /// as null.
    /// </summary>
    public bool Save(BatchSession session)
    {
        try
        {
            var s = session.Style;
            var root = new JsonObject
            {
                ["version"] = CurrentVersion,
                ["folder"] = session.Folder,
                ["externalFiles"] = new JsonArray(session.ExternalFiles.Select(x => (JsonNode?)x).ToArray()),
                ["selected"] = new JsonArray(session.SelectedKeys.Select(x => (JsonNode?)x).ToArray()),
                ["customOutputFolder"] = session.CustomOutputFolder,
                ["includeBurn"] = session.IncludeBurn,
                ["includeSubfolders"] = session.IncludeSubfolders,
                ["style"] = new JsonObject
                {
                    ["landscape"] = LayoutJson(s.Landscape),
                    ["portrait"] = LayoutJson(s.Portrait),
                    ["provider"] = TranslationProviders.Key(s.Provider),
                    ["targetLanguage"] = s.TargetLanguageName,
                    ["scriptMode"] = s.ScriptMode.ToString(),
                    ["mode"] = s.Mode.ToString(),
                    ["splitTiming"] = s.SplitTiming.ToString(),
                    ["container"] = s.Container.ToString(),
                    ["naming"] = s.Naming.ToString(),
                    ["location"] = s.Location.ToString(),
                    ["additionalSrt"] = new JsonArray(s.AdditionalSrtModes.Select(x => (JsonNode?)x.ToString()).ToArray()),
                    ["font"] = s.FontKey,
                    ["emphasis"] = SubtitleEmphasisStyles.Key(s.Emphasis),
                    ["quality"] = s.Quality.ToString(),
                    ["sourcePreference"] = s.SourcePreference.ToString(),
                    ["processingOrder"] = s.ProcessingOrder.ToString(),
                    ["minimumDuration"] = s.MinimumDurationSeconds
                }
            };
            // Ensures the target directory exists before the temporary file is written beside the
            // target.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            // The text is written to a sibling ".tmp" and then moved over the target. A failure
            // during the write therefore leaves the previous file whole instead of truncated.
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, filePath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A non-array node gives an empty list, and null or empty entries are skipped. A non-string
    /// entry makes the cast throw, which Load catches.
    /// </summary>
    private static List<string> Strings(JsonNode? node)
        => ((node as JsonArray) ?? new JsonArray())
            .Select(x => (string?)x).Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToList();

    /// <summary>
    /// A non-object node returns the fallback as is. Otherwise each missing field takes the
    /// fallback's value, and every value passes through its clamp; e.g. a maxChars above
    /// MaxCharsMax becomes MaxCharsMax, while an absent maxChars stays null.
    /// </summary>
    private static BatchLayout Layout(JsonNode? node, BatchLayout fallback)
    {
        if (node is not JsonObject o) return fallback;
        var size = (double?)o["fontSize"] ?? fallback.FontSize;
        var position = (double?)o["position"] ?? fallback.VerticalPosition;
        var maxChars = (int?)o["maxChars"];
        return new BatchLayout
        {
            FontSize = SubtitleAppearance.ClampFontSize(size),
            VerticalPosition = SubtitleAppearance.ClampPosition(position),
            MaxCharsPerCue = maxChars is { } value ? Math.Clamp(value, BatchLayout.MaxCharsMin, BatchLayout.MaxCharsMax) : (int?)null
        };
    }

    /// <summary>
    /// Writes the three keys Layout reads. A null MaxCharsPerCue is stored as JSON null and loads
    /// back as null.
    /// </summary>
    private static JsonObject LayoutJson(BatchLayout l) => new JsonObject
    {
        ["fontSize"] = l.FontSize,
        ["position"] = l.VerticalPosition,
        ["maxChars"] = l.MaxCharsPerCue
    };

    /// <summary>
    /// Message from the most recent caught failure. Load clears it at the start; Save only sets it
    /// on failure.
    /// </summary>
    public string? LastError { get; private set; }
}
