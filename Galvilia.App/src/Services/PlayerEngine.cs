using FlyleafLib;
using Galvilia.Core.Ffmpeg;

namespace Galvilia.App.Services;

/// <summary>
/// Starts the video player engine (FlyleafLib) once per process, on the bundled FFmpeg. A failure
/// leaves the preview unavailable with its reason; conversion does not depend on it.
/// </summary>
public static class PlayerEngine
{
    public static bool IsAvailable { get; private set; }

    /// <summary>Why the engine did not start; null while it is available or not yet started.</summary>
    public static string? Error { get; private set; }

    public static void Start()
    {
        if (IsAvailable) return;
        var ffmpeg = FfmpegPaths.Locate(AppContext.BaseDirectory)
            ?? FfmpegPaths.FromDirectory(Path.Combine(AppContext.BaseDirectory, "ffmpeg"));
        try
        {
            Engine.Start(new EngineConfig { FFmpegPath = ffmpeg.Directory });
            IsAvailable = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            AppLog.Warn("player", "engine start failed: " + ex.Message);
        }
    }
}
