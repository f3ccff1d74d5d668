// Stand-in for FlyleafLib, the WPF video player library (not served by any package registry here).
// It holds only the members Galvilia's PreviewPlayer and PlayerEngine call. It is a renderer stand-in:
// it draws no picture and plays no sound. Opening a file reads its duration and whether it has a
// video stream with ffprobe (from EngineConfig.FFmpegPath) and reports success; the playhead is a
// clock that runs while "playing", at the player's speed, and stops at the end.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FlyleafLib.MediaPlayer;

namespace FlyleafLib
{
    public sealed class EngineConfig
    {
        /// <summary>The folder holding FFmpeg (here: the one holding ffprobe).</summary>
        public string FFmpegPath { get; set; } = "";
    }

    public static class Engine
    {
        internal static string? Ffprobe { get; private set; }

        /// <summary>Fails when <see cref="EngineConfig.FFmpegPath"/> holds no ffprobe.</summary>
        public static void Start(EngineConfig config)
        {
            Ffprobe = new[] { "ffprobe.exe", "ffprobe" }.Select(n => Path.Combine(config.FFmpegPath, n)).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException("FFmpeg was not found in " + config.FFmpegPath);
        }
    }

    public sealed class Config
    {
        public PlayerConfig Player { get; } = new();
        public VideoConfig Video { get; } = new();

        public sealed class PlayerConfig { public bool AutoPlay { get; set; } = true; }
        /// <summary>
        /// Rotation is stored but never used, since nothing is drawn; the real player rotates its
        /// rendered picture by it.
        /// </summary>
        public sealed class VideoConfig { public uint Rotation { get; set; } }
    }
}

namespace FlyleafLib.MediaPlayer
{
    public enum Status { Opening, Failed, Stopped, Paused, Playing, Ended }

    public sealed class OpenCompletedArgs(string url, string? error) : EventArgs
    {
        public string Url { get; } = url;
        public string? Error { get; } = error;
        public bool Success => Error is null;
    }

    public sealed class Video { public bool IsOpened { get; internal set; } }

    public sealed class Player(Config config) : INotifyPropertyChanged, IDisposable
    {
        readonly Stopwatch clock = new();
        long startTicks;
        Status status = Status.Stopped;
        double speed = 1;

        public Config Config { get; } = config;
        public Video Video { get; } = new();
        /// <summary>Length of the open media in .NET ticks.</summary>
        public long Duration { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler<OpenCompletedArgs>? OpenCompleted;

        public Status Status
        {
            get
            {
                // Ended is reached only when Status is read after the clock passes Duration, and
                // its PropertyChanged fires on that read; the real player raises it from its own
                // playback thread without being asked.
                if (status == Status.Playing && Elapsed() >= Duration) { startTicks = Duration; clock.Reset(); SetStatus(Status.Ended); }
                return status;
            }
        }

        /// <summary>The playhead in .NET ticks.</summary>
        public long CurTime => Math.Min(Duration, Elapsed());

        public double Speed
        {
            get => speed;
            set { startTicks = CurTime; if (clock.IsRunning) clock.Restart(); speed = value; }
        }

        long Elapsed() => startTicks + (long)(clock.Elapsed.Ticks * speed);

        /// <summary>
        /// The four default-stream flags are ignored, and the stub only probes the duration and
        /// whether a video stream exists; the real player uses these flags to pick the streams it
        /// opens.
        /// </summary>
        public void OpenAsync(string url, bool defaultPlaylist, bool defaultVideo, bool defaultAudio, bool defaultSubtitles)
        {
            Stop();
            SetStatus(Status.Opening);
            Task.Run(() =>
            {
                string? error = null;
                try { Probe(url); }
                catch (Exception ex) { error = ex.Message; }
                SetStatus(error is null ? (Config.Player.AutoPlay ? Status.Playing : Status.Paused) : Status.Failed);
                if (status == Status.Playing) clock.Start();
                OpenCompleted?.Invoke(this, new OpenCompletedArgs(url, error));
            });
        }

        void Probe(string url)
        {
            var psi = new ProcessStartInfo(Engine.Ffprobe ?? throw new InvalidOperationException("Engine not started"))
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { "-v", "error", "-show_entries", "format=duration:stream=codec_type", "-of", "default=nw=1", url })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            var lines = output.Split('\n', StringSplitOptions.TrimEntries);
            var duration = lines.FirstOrDefault(l => l.StartsWith("duration="))?["duration=".Length..];
            if (p.ExitCode != 0 || !double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                throw new InvalidDataException(err.Trim() is { Length: > 0 } e ? e : "no duration");
            Duration = TimeSpan.FromSeconds(seconds).Ticks;
            Video.IsOpened = lines.Contains("codec_type=video");
        }

        public void SeekAccurate(int ms)
        {
            startTicks = Math.Clamp(TimeSpan.FromMilliseconds(ms).Ticks, 0, Duration);
            if (clock.IsRunning) clock.Restart(); else clock.Reset();
            if (status == Status.Ended) SetStatus(Status.Paused);
        }

        public void Play()
        {
            if (status is not (Status.Paused or Status.Stopped) || Duration == 0) return;
            clock.Start();
            SetStatus(Status.Playing);
        }

        public void Pause()
        {
            if (status != Status.Playing) return;
            startTicks = CurTime;
            clock.Reset();
            SetStatus(Status.Paused);
        }

        public void Stop()
        {
            clock.Reset();
            startTicks = 0;
            SetStatus(Status.Stopped);
        }

        public void Dispose() => Stop();

        void SetStatus(Status value)
        {
            if (status == value) return;
            status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }
}

namespace FlyleafLib.Controls.WPF
{
    /// <summary>
    /// Hosts the player in place. The stand-in draws nothing and never creates windows of its own, so
    /// <see cref="Surface"/> and <see cref="Overlay"/> stay null and their Created events never fire.
    /// </summary>
    public class FlyleafHost : ContentControl
    {
        public static readonly DependencyProperty IsFullScreenProperty =
            DependencyProperty.Register(nameof(IsFullScreen), typeof(bool), typeof(FlyleafHost), new PropertyMetadata(false));

        public static readonly DependencyProperty IsAttachedProperty =
            DependencyProperty.Register(nameof(IsAttached), typeof(bool), typeof(FlyleafHost), new PropertyMetadata(true));

        public bool IsFullScreen
        {
            get => (bool)GetValue(IsFullScreenProperty);
            set => SetValue(IsFullScreenProperty, value);
        }

        public bool IsAttached
        {
            get => (bool)GetValue(IsAttachedProperty);
            set => SetValue(IsAttachedProperty, value);
        }

        public Player? Player { get; set; }
        public Window? Surface => null;
        public Window? Overlay => null;

#pragma warning disable CS0067 // never raised: the stand-in makes no windows
        public event EventHandler? SurfaceCreated;
        public event EventHandler? OverlayCreated;
#pragma warning restore CS0067
    }
}
