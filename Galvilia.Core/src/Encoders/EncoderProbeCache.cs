using System.Text.Json;
using Galvilia.Core.Diagnostics;
using Galvilia.Core.Ffmpeg;

namespace Galvilia.Core.Encoders;

/// <summary>
/// The last probe result in one JSON file, reused while its environment key (ffmpeg build + GPU drivers)
/// still matches, so the test encodes run once per setup rather than on every start.
/// </summary>
public sealed class EncoderProbeCache(string cacheFile)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The cached result for <paramref name="environmentKey"/>, or a fresh probe (then saved) when
    /// there is none, it is for another key, it cannot be read, or <paramref name="forceRefresh"/> asks.</summary>
    public async Task<(EncoderProbeResult Result, bool FromCache)> GetOrProbeAsync(
        FfmpegPaths paths, string environmentKey, bool forceRefresh, CancellationToken ct = default)
    {
        if (!forceRefresh && Read() is { } cached && cached.EnvironmentKey == environmentKey)
            return (cached, true);
        var result = await EncoderProbe.ProbeAsync(paths, environmentKey, ct).ConfigureAwait(false);
        Diag.Info("encoders", $"probed {environmentKey}: {string.Join(", ", result.Entries.Select(e => $"{e.FfmpegName}={(e.Works ? "ok" : "no")}"))}");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cacheFile))!);
            await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(result, Json), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unwritable cache only costs a probe next time.
            Diag.Warn("encoders", $"cache not saved: {e.Message}");
        }
        return (result, false);
    }

    private EncoderProbeResult? Read()
    {
        try { return File.Exists(cacheFile) ? JsonSerializer.Deserialize<EncoderProbeResult>(File.ReadAllText(cacheFile), Json) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Diag.Warn("encoders", $"cache unreadable, probing again: {e.Message}");
            return null;
        }
    }
}
