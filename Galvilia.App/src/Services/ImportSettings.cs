using System;
using System.IO;
using System.Text.Json;

namespace Galvilia.App.Services;

/// <summary>
/// Small import settings file kept next to the app's own data.
///
/// A corrupt or missing file is not an error state: every field starts at its safe default and the bad file is simply overwritten on the next change.
/// </summary>
public static class ImportSettings
{
    static string FilePath => Path.Combine(AppPaths.DataDir, "import.json");

    /// <summary>
    /// The "include subfolders" choice. Defaults to on when nothing readable has been saved.
    /// </summary>
    public static bool LoadIncludeSubfolders()
    {
        try
        {
            // A file that deserialises to null, such as the literal "null", falls through to the
            // default as well.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) is { } data)
            {
                return data.IncludeSubfolders;
            }
        }
        catch (Exception e)
        {
            AppLog.Write("settings", $"import.json read failed: {e.Message}");
        }
        // Reached when the file is missing, unreadable or empty of data.
        return true;
    }

    public static void SaveIncludeSubfolders(bool value)
    {
        try
        {
            // The data directory may not exist yet on first run.
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Data(value)));
        }
        catch (Exception e)
        {
            AppLog.Write("settings", $"import.json write failed: {e.Message}");
        }
    }

    sealed record Data(bool IncludeSubfolders);
}
