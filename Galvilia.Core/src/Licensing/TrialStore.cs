using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Licensing;

/// <summary>
/// The trial record, persisted in every protected slot and merged on load with
/// <see cref="TrialPolicy.Merge(TrialPolicy.Record?, TrialPolicy.Record?)"/>, so
/// wiping a single store does not reset the trial.
///
/// <para>The record is small, non-sensitive JSON.</para>
/// </summary>
public sealed class TrialStore(IReadOnlyList<IProtectedSlot> slots, Action<string>? log = null)
{
    /// <summary>
    /// Written into every record but not checked by Deserialize, so a change to the field layout
    /// has to stay readable without it.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// The merged reading across every store, or null when no store has ever
    /// held a readable one.
    /// </summary>
    public TrialPolicy.Record? LoadMerged() => TrialPolicy.Merge(slots.Select(Load));

    /// <summary>
    /// Persist to every store. Best effort: a store that cannot be written is
    /// logged and skipped, never fatal.
    /// </summary>
    public void Save(TrialPolicy.Record record)
    {
        var json = Serialize(record);
        foreach (var slot in slots)
        {
            // One failed slot does not stop the others, so the record still survives in whichever
            // slots accepted it.
            if (slot.Write(json)) continue;
            log?.Invoke($"trial save failed at {slot.Name}: {slot.LastError}");
        }
    }

    private TrialPolicy.Record? Load(IProtectedSlot slot)
    {
        var text = slot.Read();
        if (text == null)
        {
            // A null with no error means the slot was never written, which is the normal first-run
            // case and is not logged.
            if (slot.LastError != null) log?.Invoke($"trial load failed at {slot.Name}: {slot.LastError}");
            return null;
        }
        var record = Deserialize(text);
        // A corrupt slot is dropped from the merge rather than failing the load, so the other
        // slots still decide the trial.
        if (record == null) log?.Invoke($"trial record at {slot.Name} is unreadable; ignored");
        return record;
    }

    /// <summary>
    /// Times are stored as Unix milliseconds, so sub-millisecond precision and the original offset
    /// are lost; records come back in UTC.
    /// </summary>
    public static string Serialize(TrialPolicy.Record r) => new JsonObject
    {
        ["version"] = CurrentVersion,
        ["startedAt"] = r.StartedAt.ToUnixTimeMilliseconds(),
        ["expiresAt"] = r.ExpiresAt.ToUnixTimeMilliseconds(),
        ["lastSeenAt"] = r.LastSeenAt.ToUnixTimeMilliseconds(),
        ["expired"] = r.Expired,
    }.ToJsonString();

    /// <summary>Parses a stored record, or null when it is malformed.</summary>
    public static TrialPolicy.Record? Deserialize(string text)
    {
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, counts as
            // malformed.
            if (JsonNode.Parse(text) is not JsonObject obj) return null;
            return new TrialPolicy.Record(
                DateTimeOffset.FromUnixTimeMilliseconds(obj["startedAt"]!.GetValue<long>()),
                DateTimeOffset.FromUnixTimeMilliseconds(obj["expiresAt"]!.GetValue<long>()),
                DateTimeOffset.FromUnixTimeMilliseconds(obj["lastSeenAt"]!.GetValue<long>()),
                obj["expired"]!.GetValue<bool>());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException or FormatException or ArgumentOutOfRangeException)
        {
            // A missing field or a wrongly typed field lands here through the null-forgiving
            // access or GetValue, and gives null instead of a partial record.
            return null;
        }
    }
}
