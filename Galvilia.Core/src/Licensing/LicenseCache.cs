/*
 * Stores the license state as a small JSON object in one protected slot and reads it back
 * defensively. A missing value, a non-object document or malformed JSON all give the Empty
 * snapshot, and problems reach only the optional log callback. Save writes the four fields plus a
 * version marker; Load picks the four fields out by exact type.
 */
using System.Text.Json.Nodes;

namespace Galvilia.Core.Licensing;

/// <summary>License cache snapshot — four fields; any other fields are ignored on read.</summary>
public sealed record LicenseCacheData(bool IsPro, string? StatusText, int? DaysRemaining, string? OfflineCode)
{
    /// <summary>
    /// Not Pro, with no status, days or offline code; every failed load returns this.
    /// </summary>
    public static readonly LicenseCacheData Empty = new(false, null, null, null);
}

/// <summary>许可缓存槽的读写：缺失=空；损坏=空+记录，绝不当作有效值使用。</summary>
public sealed class LicenseCache
{
    readonly IProtectedSlot _slot;
    readonly Action<string>? _log;

    /// <param name="slot">缓存所在的持久化槽。</param>
    public LicenseCache(IProtectedSlot slot, Action<string>? log = null)
    {
        _slot = slot;
        _log = log;
    }

    public LicenseCacheData Load()
    {
        string? raw = _slot.Read();
        if (raw is null)
        {
            if (_slot.LastError is not null) _log?.Invoke($"license cache load failed at {_slot.Name}: {_slot.LastError}");
            return LicenseCacheData.Empty;
        }
        try
        {
            // Valid JSON that is not an object, such as an array or a number, gives Empty without
            // a log entry.
            if (JsonNode.Parse(raw) is not JsonObject obj) return LicenseCacheData.Empty;
            return new LicenseCacheData(
                obj["isPro"] is JsonValue pro && pro.TryGetValue<bool>(out var isPro) && isPro,
                obj["statusText"] is JsonValue stx && stx.TryGetValue<string>(out var statusText) ? statusText : null,
                obj["daysRemaining"] is JsonValue days && days.TryGetValue<int>(out var d) ? d : null,
                obj["offlineCode"] is JsonValue oc && oc.TryGetValue<string>(out var code) ? code : null);
        }
        catch (System.Text.Json.JsonException)
        {
            _log?.Invoke($"license cache at {_slot.Name} is unreadable; treated as empty");
            return LicenseCacheData.Empty;
        }
    }

    /// <summary>Writes the snapshot; a failed write is logged.</summary>
    public void Save(LicenseCacheData data)
    {
        string json = new JsonObject
        {
            ["version"] = 1,
            ["isPro"] = data.IsPro,
            ["statusText"] = data.StatusText,
            ["daysRemaining"] = data.DaysRemaining,
            ["offlineCode"] = data.OfflineCode,
        }.ToJsonString();
        if (!_slot.Write(json))
            _log?.Invoke($"license cache save failed at {_slot.Name}: {_slot.LastError}");
    }
}
