using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvilia.Core.Subtitles;

/// <summary>The remembered subtitle panel column widths.
/// Persisted as JSON (<c>ui-state.json</c>) through <see cref="SubtitleColumnWidths"/>' clamping, so an
/// edited or corrupt file can never restore a column too narrow to grip or to break the table.
/// The same store remembers the density preference and the command-strip state, so a
/// user keeps their panel's shape between sessions.
///
/// <para>Lenient on read (a damaged file means defaults); every write is atomic (temp file plus
/// a move) and silent - a read-only directory must not break anything. Not thread-safe, owned by
/// one panel.</para></summary>
public sealed class SubtitleUiStore
{
    public const int CurrentVersion = 1;

    private readonly string filePath;

    public SubtitleColumnWidths ColumnWidths { get; private set; } = new();

    /// <summary>The preferred layout; defaults to Roomy until the panel sees the viewport
    /// and Auto picks one.</summary>
    public SubtitleLayoutDensity Density { get; private set; } = SubtitleLayoutDensity.Roomy;

    /// <summary>Command-strip state: the category shown, and whether both rows are collapsed to
    /// one thin category row. Remembered across sessions.</summary>
    public SubtitleCommandCategory CommandCategory { get; private set; } = SubtitleCommandCategory.Edit;

    public bool CommandStripCollapsed { get; private set; }

    /// <summary>Why the last load or save failed, if it did; a status line reads this.</summary>
    public string? LastError { get; private set; }

    public SubtitleUiStore(string filePath)
    {
        this.filePath = filePath;
        // Load runs in the constructor, so the properties hold the file's state, or their
        // defaults, before any setter can save over it.
        Load();
    }

    /// <summary>Remembers the category and collapsed state from a user action, saving at once,
    /// like a width change, so the next startup restores the last state.</summary>
    public void SetCommandState(SubtitleCommandCategory category, bool collapsed)
    {
        // A repeated call with the same state writes nothing, so redundant UI events cost no disk
        // write.
        if (category == CommandCategory && collapsed == CommandStripCollapsed)
        {
            return;
        }

        CommandCategory = category;
        CommandStripCollapsed = collapsed;
        Save();
    }

    /// <summary>Remembers the widths, clamping what the grid handed us. Saved to disk at once:
    /// widths change at the end of a drag, a natural trigger, and the user's shape survives a
    /// crash.</summary>
    public void SetColumnWidths(SubtitleColumnWidths widths)
    {
        // Every width is clamped before it is compared or stored, so the file only ever holds
        // clamped values.
        SubtitleColumnWidths clamped = new()
        {
            Time = SubtitleColumnWidths.ClampTime(widths.Time),
            CharCount = SubtitleColumnWidths.ClampMeta(widths.CharCount),
            CharsPerSecond = SubtitleColumnWidths.ClampMeta(widths.CharsPerSecond),
            Action = SubtitleColumnWidths.ClampAction(widths.Action),
        };

        // Equality compares the clamped values, so a drag that ends outside the limits and clamps
        // back to the stored widths does not save.
        if (clamped == ColumnWidths)
        {
            return;
        }

        ColumnWidths = clamped;
        Save();
    }

    /// <summary>Remembers the preferred density. Saved at once: unlike a drag, it changes at
    /// a single click (the density toggle) and must survive a crash like any user gesture.</summary>
    public void SetDensity(SubtitleLayoutDensity density)
    {
        if (density == Density)
        {
            return;
        }

        Density = density;
        Save();
    }

    /// <summary>Lenient load; any problem means defaults, and a later save rewrites the file.</summary>
    private void Load()
    {
        JsonObject? root;

        try
        {
            // A missing file is a normal first run and leaves LastError null; only an unreadable
            // or unparsable file records an error.
            if (!File.Exists(filePath))
            {
                return; // first run, not an error
            }

            root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception ex)
        {
            LastError = $"read: {ex.Message}";
            return;
        }

        // Valid JSON that is not an object, such as an array or a bare number, comes out of the
        // cast as null and falls back to defaults.
        if (root is null)
        {
            LastError = "read: not a JSON object";
            return;
        }

        if (root["columnWidths"] is JsonObject widths)
        {
            // Each width is read independently: a missing or bad entry keeps the current default
            // for that column only, and the others are still restored.
            ColumnWidths = new()
            {
                Time = ClampMaybe(Num(widths, "time"), ColumnWidths.Time, SubtitleColumnWidths.ClampTime),
                CharCount = ClampMaybe(Num(widths, "charCount"), ColumnWidths.CharCount, SubtitleColumnWidths.ClampMeta),

                CharsPerSecond = ClampMaybe(
                    Num(widths, "charsPerSecond"),
                    ColumnWidths.CharsPerSecond,
                    SubtitleColumnWidths.ClampMeta),

                Action = ClampMaybe(Num(widths, "action"), ColumnWidths.Action, SubtitleColumnWidths.ClampAction),
            };
        }

        // The density: exactly a known key, or the default (with a note); never a crash.
        if (root["density"] is JsonValue { } densityNode
            && densityNode.TryGetValue<string>(out string? densityKey))
        {
            if (SubtitleLayoutDensities.Parse(densityKey) is { } density)
            {
                Density = density;
            }
            else
            {
                LastError = $"read: unknown density '{densityKey}', using {SubtitleLayoutDensities.Key(SubtitleLayoutDensity.Roomy)}";
            }
        }

        // Command-strip state: a known category key or the default, a plain flag otherwise.
        if (root["commandCategory"] is JsonValue { } categoryNode
            && categoryNode.TryGetValue<string>(out string? categoryKey))
        {
            if (SubtitleCommandCategories.Parse(categoryKey) is { } category)
            {
                CommandCategory = category;
            }
            else
            {
                LastError = $"read: unknown commandCategory '{categoryKey}', using edit";
            }
        }

        // A flag stored as anything other than a JSON boolean, such as the string "true", is
        // ignored and the strip stays expanded.
        if (root["commandStripCollapsed"] is JsonValue { } collapsedNode
            && collapsedNode.TryGetValue<bool>(out bool collapsed))
        {
            CommandStripCollapsed = collapsed;
        }
    }

    /// <summary>A number whether it was persisted as a JSON number or a decimal string:
    /// a hand-edited "220" must not silently fall back to the default width (tolerant
    /// reads are the rule everywhere else in this store). Nothing else converts - it
    /// is not a price, it is a width.</summary>
    private static double? Num(JsonObject obj, string name)
    {
        if (obj[name] is not JsonValue value)
        {
            return null;
        }

        // IsFinite rejects NaN and infinities, which the clamps would otherwise receive.
        if (value.TryGetValue<double>(out double number) && double.IsFinite(number))
        {
            return number;
        }

        // InvariantCulture keeps "220.5" readable under a locale whose decimal separator is a
        // comma.
        if (value.TryGetValue<string>(out string? text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && double.IsFinite(number))
        {
            return number;
        }

        return null;
    }

    /// <summary>
    /// A null stored value keeps the current width unclamped; only values read from the file pass
    /// through the clamp.
    /// </summary>
    private static double ClampMaybe(double? stored, double current, Func<double, double> clamp) =>
        stored is { } v ? clamp(v) : current;

    private void Save()
    {
        // Every save writes the full state, so a file with missing or unknown keys is rewritten
        // whole by the next change.
        JsonObject root = new()
        {
            ["version"] = CurrentVersion,
            ["columnWidths"] = new JsonObject
            {
                ["time"] = ColumnWidths.Time,
                ["charCount"] = ColumnWidths.CharCount,
                ["charsPerSecond"] = ColumnWidths.CharsPerSecond,
                ["action"] = ColumnWidths.Action,
            },

            ["density"] = SubtitleLayoutDensities.Key(Density),
            ["commandCategory"] = SubtitleCommandCategories.Key(CommandCategory),
            ["commandStripCollapsed"] = CommandStripCollapsed,
        };

        try
        {
            // The null-forgiving operator assumes filePath has a directory part; a bare file name
            // gives null here, the exception lands in the catch below, and the save becomes a
            // recorded error.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            // Atomic: write a temp file, then move it over, so a crash mid-write never
            // truncates the saved state.
            string temp = filePath + ".tmp";
            // The temp file sits beside the target, so the move stays on one volume and replaces
            // the file in one step.
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, filePath, overwrite: true);
            // A successful save clears any earlier load or save error, so the status line shows
            // only current problems.
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = "write: " + ex.Message;
        }
    }
}
