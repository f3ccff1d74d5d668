/*
 * Keeps the convert panel's last-used settings, named custom presets, fast-start flag, completion
 * action and output folder in one JSON file, loading it once in the constructor and rewriting the
 * whole file after a change. The setters compare with the current value first and call Save only
 * on a real change; RemoveCustom saves every time. Reading is tolerant: a missing file leaves
 * defaults, an unparsable or non-object file leaves defaults and sets LastError, and each field
 * that is absent or of the wrong type falls back on its own. Write failures are also recorded in
 * LastError rather than thrown, so callers must check it to notice them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galvilia.Core.Encoders;

namespace Galvilia.Core.Convert;

/// <summary>
/// 上次使用配置 + 用户预设 + 输出偏好，落同一个 JSON 文件。
/// 带版本号。
/// </summary>
public sealed class ConvertSettingsStore
{
	/// <summary>
	/// Written into every saved file under the "version" key.
	/// </summary>
	public const int CurrentVersion = 1;

	private readonly string filePath;
	/// <summary>
	/// Raw stored value; callers read it through OutputDirectory, which forgets it once the folder
	/// is gone.
	/// </summary>
	private string? outputDirectory;

	public ConvertPanelSettings LastUsed { get; private set; } = ConvertPanelSettings.FactoryDefault;
	public IReadOnlyList<NamedPanelPreset> CustomPresets { get; private set; } = [];
	public bool FastStart { get; private set; } = true;
	public CompletionAction CompletionAction { get; private set; } = CompletionAction.None;
	/// <summary>
	/// Set to the latest read or write failure, prefixed "read: " or "write: "; nothing here ever
	/// clears it.
	/// </summary>
	public string? LastError { get; private set; }

	public ConvertSettingsStore(string filePath)
	{
		this.filePath = filePath;
		Load();
	}

	/// <summary>上次选的输出目录，指向的文件夹没了就当没设过。</summary>
	public string? OutputDirectory
	{
		get
		{
			// This getter has a side effect: a vanished folder is forgotten and the file is
			// rewritten, so later reads return null without checking the disk again.
			if (outputDirectory != null && !System.IO.Directory.Exists(outputDirectory))
			{
				outputDirectory = null;
				Save();
			}
			return outputDirectory;
		}
	}

	public void SaveLastUsed(ConvertPanelSettings settings)
	{
		// Normalizing before the comparison means two inputs that normalize to the same value do
		// not cause a rewrite.
		settings = settings.Normalized();
		if (settings == LastUsed)
		{
			return;
		}
		LastUsed = settings;
		Save();
	}

	public IReadOnlyList<NamedPanelPreset> AddCustom(string name, ConvertPanelSettings settings)
	{
		// Names are trimmed, so "  Fast " and "Fast" are the same preset; a null or blank name
		// changes nothing and skips saving.
		var trimmed = (name ?? "").Trim();
		if (trimmed.Length == 0)
		{
			return CustomPresets;
		}
		var list = CustomPresets.ToList();
		// Matching is exact and case-sensitive, so "fast" and "Fast" stay separate presets; a
		// match keeps its id.
		var i = list.FindIndex(p => p.Name == trimmed);
		if (i >= 0)
		{
			// 同名：就地改设置，其余字段不动。
			list[i] = list[i] with { Settings = settings.Normalized() };
		}
		else
		{
			// New presets get a fresh id, a Guid written as 32 hex digits with no dashes.
			list.Add(new NamedPanelPreset(Guid.NewGuid().ToString("N"), trimmed, settings.Normalized(), false));
		}
		CustomPresets = list;
		Save();
		return CustomPresets;
	}

	public IReadOnlyList<NamedPanelPreset> RemoveCustom(string id)
	{
		// Removes every preset with that id; an unknown id leaves the list unchanged but the file
		// is still rewritten.
		CustomPresets = CustomPresets.Where(p => p.Id != id).ToList();
		Save();
		return CustomPresets;
	}

	public void SetFastStart(bool value)
	{
		if (FastStart != value)
		{
			FastStart = value;
			Save();
		}
	}

	public void SetCompletionAction(CompletionAction value)
	{
		if (CompletionAction != value)
		{
			CompletionAction = value;
			Save();
		}
	}

	public void SetOutputDirectory(string? value)
	{
		if (outputDirectory != value)
		{
			outputDirectory = value;
			Save();
		}
	}

	private void Load()
	{
		if (!File.Exists(filePath))
		{
			return;
		}
		JsonObject? root;
		try
		{
			// A root that parses but is not an object, such as an array, becomes null here and is
			// reported below.
			root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
		}
		catch (Exception e)
		{
			LastError = "read: " + e.Message;
			return;
		}
		if (root == null)
		{
			LastError = "read: not a JSON object";
			return;
		}
		LastUsed = ReadSettings(root["lastUsed"] as JsonObject);
		var presets = new List<NamedPanelPreset>();
		if (root["customPresets"] is JsonArray presetNodes)
		{
			foreach (var node in presetNodes)
			{
				if (node is not JsonObject o)
				{
					continue;
				}
				var id = Str(o, "id");
				var name = Str(o, "name")?.Trim();
				// Blank names are dropped and only the first preset with a given trimmed name is
				// kept, the same one-preset-per-name rule AddCustom keeps.
				if (string.IsNullOrEmpty(name) || presets.Any(p => p.Name == name))
				{
					continue;
				}
				// A missing or empty id is replaced with a new one, which reaches disk only on the
				// next Save.
				presets.Add(new NamedPanelPreset(
					string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id!,
					name, ReadSettings(o["settings"] as JsonObject), false));
			}
		}
		CustomPresets = presets;
		// A missing or non-boolean value falls back to true.
		FastStart = Bool(root, "fastStart") ?? true;
		CompletionAction = CompletionActions.Parse(Str(root, "completionAction"));
		// An empty string counts as unset, the same as a missing key.
		outputDirectory = Str(root, "outputDirectory") is { Length: > 0 } od ? od : null;
	}

	public static ConvertPanelSettings ReadSettings(JsonObject? o)
	{
		var d = ConvertPanelSettings.FactoryDefault;
		if (o == null)
		{
			return d;
		}
		// Each field falls back on its own, so a file with fewer keys still loads. TargetHeight is
		// the exception: if the key exists but holds null or a non-number, it becomes null rather
		// than the default. The result is normalized like every other settings value.
		return new ConvertPanelSettings
		{
			Mode = Enum<ConvertMode>(o, "mode") ?? d.Mode,
			RemuxContainer = Str(o, "remuxContainer") ?? d.RemuxContainer,
			RemuxAudioPolicy = Enum<RemuxAudioPolicy>(o, "remuxAudioPolicy") ?? d.RemuxAudioPolicy,
			VideoCodec = Enum<VideoCodec>(o, "videoCodec") ?? d.VideoCodec,
			TargetHeight = o.ContainsKey("targetHeight") ? Int(o, "targetHeight") : d.TargetHeight,
			TargetMode = Enum<ReencodeTargetMode>(o, "targetMode") ?? d.TargetMode,
			RatioPercent = Int(o, "ratioPercent") ?? d.RatioPercent,
			CapMB = Dbl(o, "capMB") ?? d.CapMB,
			ManualKbps = Int(o, "manualKbps") ?? d.ManualKbps,
			AudioPick = Enum<AudioPick>(o, "audioPick") ?? d.AudioPick,
			AudioOrdinal = Int(o, "audioOrdinal") ?? d.AudioOrdinal,
			AudioFormat = Enum<AudioExportFormat>(o, "audioFormat") ?? d.AudioFormat,
		}.Normalized();
	}

	public static JsonObject WriteSettings(ConvertPanelSettings s) => new()
	{
		["mode"] = s.Mode.ToString(),
		["remuxContainer"] = s.RemuxContainer,
		["remuxAudioPolicy"] = s.RemuxAudioPolicy.ToString(),
		["videoCodec"] = s.VideoCodec.ToString(),
		["targetHeight"] = s.TargetHeight,
		["targetMode"] = s.TargetMode.ToString(),
		["ratioPercent"] = s.RatioPercent,
		["capMB"] = s.CapMB,
		["manualKbps"] = s.ManualKbps,
		["audioPick"] = s.AudioPick.ToString(),
		["audioOrdinal"] = s.AudioOrdinal,
		["audioFormat"] = s.AudioFormat.ToString(),
	};

	private static string? Str(JsonObject o, string key) =>
		o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

	private static bool? Bool(JsonObject o, string key) =>
		o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

	private static int? Int(JsonObject o, string key)
	{
		if (o[key] is not JsonValue v)
		{
			return null;
		}
		// Integral JSON numbers take this path. A hand-written 1280.0 fails it and goes to the
		// double branch, where 1280.6 rounds to 1281 and out-of-range values give null.
		if (v.TryGetValue<int>(out var i))
		{
			return i;
		}
		// 兼容手改的 1280.0 这种。
		return v.TryGetValue<double>(out var d) && double.IsFinite(d) && d >= int.MinValue && d <= int.MaxValue
			? (int)Math.Round(d)
			: null;
	}

	private static double? Dbl(JsonObject o, string key) =>
		o[key] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : null;

	/// <summary>
	/// Only a defined member name in exact case is accepted: the same name in another case and
	/// numeric strings such as "3" give null.
	/// </summary>
	private static T? Enum<T>(JsonObject o, string key) where T : struct, Enum
	{
		var s = Str(o, key);
		// 文件里的整数照样能被 Enum.TryParse 转出来，越界的也行。
		// 下面只收合法的枚举名，其余回落默认。
		return s != null && System.Enum.TryParse<T>(s, ignoreCase: false, out var v) && System.Enum.IsDefined(v)
			&& !int.TryParse(s, out _)
			? v
			: null;
	}

	private void Save()
	{
		// The whole state is rebuilt from the current properties each time, so a successful write
		// always mirrors memory.
		var root = new JsonObject
		{
			["version"] = CurrentVersion,
			["lastUsed"] = WriteSettings(LastUsed),
			["customPresets"] = new JsonArray(CustomPresets.Select(p => (JsonNode)new JsonObject
			{
				["id"] = p.Id,
				["name"] = p.Name,
				["settings"] = WriteSettings(p.Settings),
			}).ToArray()),
			["fastStart"] = FastStart,
			["completionAction"] = CompletionActions.Key(CompletionAction),
			["outputDirectory"] = outputDirectory,
		};
		try
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath)!);
			// Writing a sibling .tmp file and then moving it over the target means an interrupted
			// write leaves the old file whole, not truncated.
			var tmp = filePath + ".tmp";
			File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			File.Move(tmp, filePath, overwrite: true);
		}
		catch (Exception e)
		{
			// On failure the in-memory state has already changed but the file has not; only
			// LastError records it.
			LastError = "write: " + e.Message;
		}
	}
}
