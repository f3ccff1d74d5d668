using System.Text.Json;

namespace Galvilia.Core.Subtitles;

/// <summary>
/// Keeps the burn encoder choice, watermark and the user ffmpeg path in a JSON file, so they
/// survive an app restart.
/// </summary>
public sealed class BurnSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string _filePath;

    public BurnSettingsStore(string filePath) => _filePath = filePath;

    public Data Load()
    {
        // Any read or parse failure falls back to defaults instead of throwing to the caller.
        try
        {
            if (!File.Exists(_filePath)) return new Data();
            // A file holding just JSON null deserializes to null and also gets defaults.
            var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(_filePath)) ?? new Data();
            // The rate control is checked against the list for the stored Kind, so a pairing that
            // Kind doesn't offer resets to constant quality.
            return d with
            {
                // A hand-edited or stale file must not poison a control with values it can't show.
                Crf = Math.Clamp(d.Crf, BurnEncoding.MinCrf, BurnEncoding.MaxCrf),
                Preset = BurnEncoding.Presets.Contains(d.Preset) ? d.Preset : "medium",
                RateControl = BurnEncoders.RateControls(d.Kind).Contains(d.RateControl) ? d.RateControl : BurnRateControl.Quality,
                WatermarkSize = Math.Clamp(d.WatermarkSize, BurnWatermark.MinSize, BurnWatermark.MaxSize),
                WatermarkOpacity = Math.Clamp(d.WatermarkOpacity, 0, 100)
            };
        }
        catch (Exception) { return new Data(); }
    }

    public void Save(Data data)
    {
        // Write failures are swallowed; the settings are simply not kept for the next run.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(data, Json));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// These initializers are also the values Load returns when the file is missing or unreadable.
    /// </summary>
    public sealed record Data
    {
        public BurnEncoderKind Kind { get; init; } = BurnEncoding.Default.Kind;
        public BurnRateControl RateControl { get; init; } = BurnEncoding.Default.RateControl;
        public int Crf { get; init; } = BurnEncoding.DefaultCrf;
        public string Preset { get; init; } = "medium";

        /// <summary>Blank means use the one on PATH; anything else is a path the user browsed to.</summary>
        public string? ExternalFfmpeg { get; init; }

        public string? WatermarkImage { get; init; }
        public string? WatermarkText { get; init; }
        public WatermarkPosition WatermarkPosition { get; init; } = WatermarkPosition.BottomRight;
        public int WatermarkSize { get; init; } = 5;
        public int WatermarkOpacity { get; init; } = BurnWatermark.DefaultOpacity;
    }
}
