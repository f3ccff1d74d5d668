using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Galvilia.App.Services;
using Galvilia.Core.Localization;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

/// Shows what the speech recogniser has heard while subtitles are being generated. It keeps up to 30 tasks from
/// this session — each one's wording is built on its recogniser's thread, so the window only copies and renders it.
///
/// <para>Running, the recogniser replaces its text as it goes, so the box is rebuilt when what has been heard
/// changes — but only then, and it keeps its scroll position unless it was already at the end.</para>
public partial class LiveTranscriptWindow : Window
{
    private static LiveTranscriptWindow? instance;

    // The session's transcripts, oldest first.
    private readonly List<LiveTranscript> shown = [];
    // The text now in the box.
    private string rendered = "";
    private int refreshQueued;

    private LiveTranscriptWindow(Window owner)
    {
        InitializeComponent();
        if (owner is not null)
        {
            Owner = owner;
            // Pins it near the owner's top-right corner, 24 units in from the edge. Max keeps it
            // from going left of the owner when the owner is narrower than this window.
            Left = owner.Left + Math.Max(0.0, owner.ActualWidth - Width - 24.0);
            Top = owner.Top + 90.0;
        }
        else
        {
            // No owner: centre it on the screen.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        ThemeService.Attach(this);
        LiveTranscript.Started += OnStarted;
        LanguageService.Changed += RefreshStatus;
        // Every subscription to the static events, and to each tracked transcript, is dropped
        // here, so a closed window holds on to nothing.
        Closed += (_, _) =>
        {
            LiveTranscript.Started -= OnStarted;
            LanguageService.Changed -= RefreshStatus;
            foreach (var transcript in shown)
            {
                transcript.Changed -= OnChanged;
            }
            instance = null;
        };
        foreach (var transcript in LiveTranscript.Recent)
        {
            Track(transcript);
        }
        Refresh();
    }

    /// Show the recogniser's transcript: lift the existing window or open one owned by the main window (or, when that
    /// is not loaded or is <paramref name="from"/> itself, by the owner of <paramref name="from"/> or by it).
    public static void ShowOrActivate(Window from)
    {
        var main = Application.Current?.MainWindow;
        // The main window is not chosen when it is the requesting window itself, so the transcript
        // never ends up owned by the window that asked for it.
        var owner = main is not null && main.IsLoaded && !ReferenceEquals(main, from) ? main : from.Owner ?? from;

        instance ??= new LiveTranscriptWindow(owner);
        instance.Show();
        // Handle is the transcript window's own handle, and it is non-zero only once Show has
        // created it.
        var handle = new WindowInteropHelper(instance).Handle;
        if (handle != IntPtr.Zero)
        {
            EnableWindow(handle, true);
        }
        if (instance.WindowState == WindowState.Minimized)
        {
            instance.WindowState = WindowState.Normal;
        }
        instance.Activate();
    }

    // A recogniser started somewhere in the session: remember it and show it.
    private void OnStarted(LiveTranscript transcript) => Dispatcher.BeginInvoke(() =>
    {
        Track(transcript);
        QueueRefresh();
    });

    private void Track(LiveTranscript transcript)
    {
        // A transcript that is already tracked is not subscribed twice. This also covers a Started
        // event for something that was already in Recent.
        if (shown.Contains(transcript))
        {
            return;
        }
        shown.Add(transcript);
        transcript.Changed += OnChanged;
        // A bounded history of thirty tasks.
        while (shown.Count > LiveTranscript.MaxRecent)
        {
            shown[0].Changed -= OnChanged;
            shown.RemoveAt(0);
        }
    }

    private void OnChanged(LiveTranscript transcript) => QueueRefresh();

    // A burst of recognitions turns into one rebuild.
    private void QueueRefresh()
    {
        // Only the first caller in a burst posts a rebuild, and the rest return while it is
        // pending. The flag is cleared before Refresh runs, so any change during the rebuild
        // queues another one.
        if (Interlocked.Exchange(ref refreshQueued, 1) == 1)
        {
            return;
        }
        // Background priority lets input and rendering run ahead of the rebuild.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Volatile.Write(ref refreshQueued, 0);
            Refresh();
        });
    }

    private void Refresh()
    {
        var wanted = Render(shown);
        if (wanted != rendered)
        {
            var box = TranscriptBox;
            // The box follows its own end only while it was already at it; otherwise it keeps its position. When the
            // new text extends what is on screen only the new part is appended, so the box keeps its selection.
            var atEnd = box.ExtentHeight <= box.ViewportHeight + 1 || box.VerticalOffset + box.ViewportHeight >= box.ExtentHeight - 4;
            var position = box.VerticalOffset;
            // The prefix check is ordinal. Any change to text already shown, such as a revised
            // segment or a dropped old task, falls back to replacing everything.
            if (rendered.Length > 0 && wanted.StartsWith(rendered, StringComparison.Ordinal))
            {
                box.AppendText(wanted[rendered.Length..]);
            }
            else
            {
                box.Text = wanted;
            }
            rendered = wanted;
            if (atEnd)
            {
                box.ScrollToEnd();
            }
            else
            {
                box.ScrollToVerticalOffset(position);
            }
        }
        // Copy stays disabled until there is text.
        CopyButton.IsEnabled = rendered.Length > 0;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        if (shown.Count == 0)
        {
            StatusText.Text = Loc.L("还没有识别任务。生成字幕时，识别出来的文字会一段段出现在这里。");
            return;
        }
        // The newest task's record: it is the one being worked on, or the one just finished.
        var transcript = shown[^1];
        // Snapshot gives the state and the segment count as one consistent reading.
        var (_, segments, state) = transcript.Snapshot();
        var name = Path.GetFileName(transcript.MediaPath);
        StatusText.Text = state switch
        {
            LiveTranscriptState.Running => Loc.Lf("正在识别「{0}」· 已识别 {1} 段", name, segments.Count),
            LiveTranscriptState.Succeeded => Loc.Lf("「{0}」识别完成 · 共 {1} 段", name, segments.Count),
            LiveTranscriptState.Cancelled => Loc.Lf("「{0}」识别已取消 · 已识别 {1} 段", name, segments.Count),
            _ => Loc.Lf("「{0}」识别没有完成 · 已识别 {1} 段", name, segments.Count),
        };
    }

    /// The whole of it, one task after another: a marker-and-name line over the timed segments, so a several-job
    /// run keeps each job's own lines apart.
    private static string Render(IReadOnlyList<LiveTranscript> transcripts)
    {
        var text = new StringBuilder();
        foreach (var transcript in transcripts)
        {
            // A blank line goes between tasks but never before the first one.
            if (text.Length > 0)
            {
                text.Append("\r\n");
            }
            // Each header line is the file name, two spaces, and then the start time, for example
            // "■ talk.mp4  14:05:09".
            text.Append("■ ").Append(Path.GetFileName(transcript.MediaPath)).Append("  ").Append(transcript.StartedAt.ToString("HH:mm:ss")).Append("\r\n");
            foreach (var segment in transcript.Segments)
            {
                // A segment line looks like "[start → end]  text", with both times formatted by
                // CueTime.Format.
                text.Append('[').Append(CueTime.Format(segment.Start)).Append(" → ").Append(CueTime.Format(segment.End)).Append("]  ").Append(segment.Text).Append("\r\n");
            }
        }
        return text.ToString();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (rendered.Length == 0)
        {
            return;
        }
        try
        {
            Clipboard.SetText(rendered);
        }
        catch (COMException exception)
        {
            // The clipboard is contended system-wide; a missed copy is only recorded.
            AppLog.Write("subtitles", $"live transcript copy failed: {exception.Message}");
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // A window left disabled by another window's modal dialog stays disabled; lifting it then does nothing.
    // So the window itself is re-enabled before it is shown again.
    [DllImport("user32.dll")]
    private static extern bool EnableWindow(IntPtr hwnd, bool enable);
}
