using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlyleafLib.Controls.WPF;
using FlyleafLib.MediaPlayer;
using Galvilia.App.Services;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

/// <summary>
/// The in-app preview: FlyleafLib's player hosted in its FlyleafHost control, with a transport bar and a
/// draggable subtitle overlay.
/// </summary>
public partial class PreviewPlayer
{
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(100) };

    Player? player;
    bool dragging;
    bool updatingSlider;
    string? openedPath;

    // Placement: once the user has moved the detached window, later detaches leave it where it is;
    // otherwise it is placed beside the owner.
    bool userPlacedDetached;
    NativeRect? placedDetached;

    // ---- subtitle overlay ----

    SubtitleRaster? raster;
    bool overlayEnabled = true;
    Rect videoRect;
    double dpiScale = 1;
    int rotation;
    bool draggingSubtitle;
    Point dragStart;

    /// <summary>The displayed video aspect the overlay is fitted to.</summary>
    public double VideoAspect { get; private set; } = 16.0 / 9.0;

    public event Action<string>? FileDropped;
    public event Action? LoadedChanged;
    public event Action<long>? PositionChanged;
    public event Action? FullScreenChanged;
    public event Action? DetachedChanged;
    public event Action<int, int>? OverlayViewportChanged;

    double speed = 1.0;

    // Each window is subscribed once per instance; Flyleaf can re-create them.
    readonly HashSet<Window> hooked = [];

    public PreviewPlayer()
    {
        InitializeComponent();

        tick.Tick += (_, _) => Refresh();
        Services.LanguageService.Changed += OnLanguageChanged;
        Loaded += OnLoaded;
        Unloaded += (_, _) => tick.Stop();
        SetTransportEnabled(false);

        DependencyPropertyDescriptor.FromProperty(FlyleafHost.IsFullScreenProperty, typeof(FlyleafHost))
            .AddValueChanged(Host, (_, _) => FullScreenChanged?.Invoke());
        DependencyPropertyDescriptor.FromProperty(FlyleafHost.IsAttachedProperty, typeof(FlyleafHost))
            .AddValueChanged(Host, (_, _) => DetachedChanged?.Invoke());
    }

    // ---- state ----

    /// <summary>True once media has opened successfully.</summary>
    public bool IsMediaLoaded { get; private set; }

    /// <summary>The playhead in .NET ticks, or null when nothing is loaded.</summary>
    public long? CurrentTicks =>
        !IsMediaLoaded || player is null ? null : player.CurTime;

    /// <summary>Duration in seconds, or 0 when nothing is loaded.</summary>
    public double DurationSeconds => player is null || !IsMediaLoaded ? 0 : Playhead.ToSeconds(player.Duration);

    public bool IsPlaying => player is not null && IsMediaLoaded && player.Status == Status.Playing;
    public bool ToggleFullScreenOnDoubleClick { get; set; } = false;

    /// <summary>Flyleaf's full-screen state.</summary>
    public bool IsFullScreen
    {
        get => Host.IsFullScreen;
        set { if (Host.IsFullScreen != value) Host.IsFullScreen = value; }
    }

    /// <summary>True while the media plays in Flyleaf's own top-level window.</summary>
    public bool IsDetached
    {
        get => !Host.IsAttached;
        set
        {
            // IsAttached equal to !value means the requested state already holds, so nothing
            // changes and no placement runs.
            if (Host.IsAttached != value) return;
            if (!value)
            {
                // Before reattaching, note whether the user moved the detached window away from where
                // it was placed.
                NoteUserPlacement();
            }
            Host.IsAttached = !value;
            // Placement is deferred to Loaded priority so it runs after Flyleaf has switched the
            // surface to its own window and that window has a handle and a size to measure.
            if (value) Dispatcher.BeginInvoke(PlaceBesideOwner, DispatcherPriority.Loaded);
        }
    }

    void NoteUserPlacement()
    {
        // The check runs at most until the first detected move; after that the flag stays set for
        // this instance and later detaches are never repositioned.
        if (userPlacedDetached || placedDetached is not { } placed) return;
        if (Host.Surface is not { } surface) return;
        IntPtr handle = new WindowInteropHelper(surface).Handle;
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out NativeRect now)) return;
        // Only the top-left corner is compared, so resizing the detached window without moving it
        // does not count as user placement.
        if (now.Left != placed.Left || now.Top != placed.Top) userPlacedDetached = true;
    }

    /// <summary>
    /// Places the detached window beside the main window: to the owner's right, else left, else pinned
    /// inside the owner near its lower-right corner — always inside the monitor's work area.
    /// </summary>
    void PlaceBesideOwner()
    {
        if (userPlacedDetached || Host.IsAttached || Host.IsFullScreen) return;
        if (Host.Surface is not { } surface) return;
        if (Window.GetWindow(this) is not { } owner) return;
        IntPtr surfaceHandle = new WindowInteropHelper(surface).Handle;
        IntPtr ownerHandle = new WindowInteropHelper(owner).Handle;
        if (surfaceHandle == IntPtr.Zero || ownerHandle == IntPtr.Zero) return;
        if (!GetWindowRect(surfaceHandle, out NativeRect surfaceRect)) return;
        // The DWM extended frame bounds leave out the invisible resize border, so the gap is
        // measured from the visible edge; a nonzero result falls back to GetWindowRect.
        if (DwmGetWindowAttribute(ownerHandle, DWMWA_EXTENDED_FRAME_BOUNDS, out NativeRect ownerRect, Marshal.SizeOf<NativeRect>()) != 0
            && !GetWindowRect(ownerHandle, out ownerRect)) return;

        // Win32 requires Size to be set before GetMonitorInfo fills the structure.
        MonitorInfo info = new() { Size = Marshal.SizeOf<MonitorInfo>() };
        IntPtr monitor = MonitorFromWindow(ownerHandle, MONITOR_DEFAULTTONEAREST);
        if (!GetMonitorInfo(monitor, ref info)) return;
        NativeRect work = info.Work;

        double scale = 1;
        // GetDpi can throw on a visual that is not yet in a presentation source; the scale then
        // stays 1.
        try { scale = VisualTreeHelper.GetDpi(owner).DpiScaleX; } catch (Exception) { }
        // The gap and inset are given in DIPs and converted to device pixels, e.g. at 150% the
        // margin is 12 px and the inset 24 px.
        int margin = (int)Math.Round(8 * scale);
        int inset = (int)Math.Round(16 * scale);
        int width = surfaceRect.Right - surfaceRect.Left;
        int height = surfaceRect.Bottom - surfaceRect.Top;

        int x, y;
        // The right side is tried first, then the left, both aligned to the owner's top edge.
        if (ownerRect.Right + margin + width <= work.Right) { x = ownerRect.Right + margin; y = ownerRect.Top; }
        else if (ownerRect.Left - margin - width >= work.Left) { x = ownerRect.Left - margin - width; y = ownerRect.Top; }
        else
        {
            // No room on either side: pin inside, near the owner's lower-right corner.
            x = Math.Min(ownerRect.Right, work.Right) - inset - width;
            y = Math.Min(ownerRect.Bottom, work.Bottom) - inset - height;
        }
        // The Max keeps the clamp range valid when the window is wider than the work area, e.g.
        // work 0..1920 with width 2000 gives max(0, -80) = 0, so the window pins to the left edge.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - width));
        y = Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - height));

        // The size and z-order stay unchanged and the detached window does not take focus from the
        // main window.
        SetWindowPos(surfaceHandle, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        // The rectangle actually applied is stored so NoteUserPlacement can later tell a user move
        // from this placement; if it cannot be read back, the intended rectangle is stored.
        placedDetached = GetWindowRect(surfaceHandle, out NativeRect placed)
            ? placed
            : new NativeRect { Left = x, Top = y, Right = x + width, Bottom = y + height };
    }

    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    const uint MONITOR_DEFAULTTONEAREST = 2;
    const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x0010;

    [StructLayout(LayoutKind.Sequential)] struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out NativeRect value, int size);


    /// <summary>
    /// Sets the displayed video aspect and re-fits the overlay; an invalid value falls back to 16:9.
    /// </summary>
    public void SetVideoAspect(double aspect)
    {
        // Zero, negative, NaN and infinite values all fail the test and fall back to 16:9.
        VideoAspect = aspect is > 0 and var finite && double.IsFinite(finite) ? finite : 16.0 / 9.0;
        LayoutOverlay(new Size(OverlayRoot.ActualWidth, OverlayRoot.ActualHeight));
    }

    public int Rotation
    {
        get => rotation;
        set
        {
            rotation = PreviewTransform.Normalize(value);
            // The engine's config is written only when it differs from the stored rotation.
            if (player is not null && (int)player.Config.Video.Rotation != rotation)
                player.Config.Video.Rotation = (uint)rotation;
            LayoutOverlay(new Size(OverlayRoot.ActualWidth, OverlayRoot.ActualHeight));
        }
    }

    public double Speed
    {
        get => speed;
        set
        {
            // Non-positive, NaN or infinite speeds fall back to 1.0.
            speed = value is > 0 and var v && double.IsFinite(v) ? value : 1.0;
            if (player is not null && player.Speed != speed) player.Speed = speed;
        }
    }

    // ---- subtitle position drag ----

    public event Action? PositionDragStarted;
    public event Action<double>? PositionDragDelta;
    public event Action? PositionDragEnded;

    /// <summary>The video area in device pixels.</summary>
    public (int Width, int Height) OverlayPixelSize =>
        ((int)Math.Round(videoRect.Width * dpiScale), (int)Math.Round(videoRect.Height * dpiScale));

    /// <summary>Shows the subtitle overlay, or hides it for the plain video frame.</summary>
    public bool OverlayEnabled
    {
        get => overlayEnabled;
        set { overlayEnabled = value; ApplyOverlay(); }
    }

    /// <summary>
    /// Installs the subtitle raster (null to clear) as the overlay image.
    /// </summary>
    public void SetOverlayRaster(SubtitleRaster? value)
    {
        raster = value;

        if (value is not null && !value.IsEmpty)
        {
            // RGBA to BGRA: swap the red and blue channels.
            byte[] bgra = new byte[value.Rgba.Length];
            // The loop steps by whole pixels, so it relies on Rgba holding 4 bytes per pixel,
            // Width * Height * 4 in total.
            for (int i = 0; i < bgra.Length; i += 4)
            {
                bgra[i] = value.Rgba[i + 2];
                bgra[i + 1] = value.Rgba[i + 1];
                bgra[i + 2] = value.Rgba[i];
                bgra[i + 3] = value.Rgba[i + 3];
            }

            // The stride is Width * 4 bytes at 96 dpi; Stretch=Fill then scales the bitmap to the
            // video rectangle whatever its pixel size.
            BitmapSource source = BitmapSource.Create(value.Width, value.Height, 96, 96,
                PixelFormats.Bgra32, null, bgra, value.Width * 4);
            // A frozen bitmap can no longer be modified and is cheaper for WPF to render.
            source.Freeze();
            SubtitleImage.Source = source;
        }
        else
        {
            SubtitleImage.Source = null;
        }
        // Reset any leftover drag translation.
        ApplyImageTransform(0);
        ApplyOverlay();
    }

    /// <summary>Applies the subtitle layer's render transform: the drag translation, then the rotation.</summary>
    void ApplyImageTransform(double contentDy)
    {
        // A null transform is used when there is neither a drag offset nor a rotation.
        if (rotation == 0 && contentDy == 0)
        {
            SubtitleImage.RenderTransform = null;
            return;
        }

        TransformGroup group = new();
        // The translation is applied before the rotation, so a drag moves the content along its
        // own vertical axis, which is the rotated screen axis.
        if (contentDy != 0) group.Children.Add(new TranslateTransform(0, contentDy));
        if (rotation != 0) group.Children.Add(new RotateTransform(rotation));
        // The rotation is about the image centre, which coincides with the centre of the video
        // rectangle.
        SubtitleImage.RenderTransformOrigin = new Point(0.5, 0.5);
        SubtitleImage.RenderTransform = group;
    }

    void ApplyOverlay()
    {
        // The overlay shows only when it is enabled, a non-empty raster exists, media is loaded
        // and the video area has been laid out.
        bool show = overlayEnabled && raster is { IsEmpty: false } && IsMediaLoaded && videoRect.Width > 0;
        SubtitleImage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnOverlaySizeChanged(object sender, SizeChangedEventArgs e) => LayoutOverlay(e.NewSize);

    void LayoutOverlay(Size overlay)
    {
        double width = overlay.Width, height = overlay.Height;
        // Before the first layout the size is zero; the previous videoRect is then kept.
        if (height <= 0 || width <= 0) return;

        // Centre the displayed video within the fitted box.
        var (left, top, fitWidth, fitHeight, nativeWidth, nativeHeight) = PreviewTransform.Fit(width, height, VideoAspect, rotation);
        double centreX = left + fitWidth / 2.0, centreY = top + fitHeight / 2.0;
        videoRect = new(centreX - nativeWidth / 2.0, centreY - nativeHeight / 2.0,
            nativeWidth, nativeHeight);
        try { dpiScale = VisualTreeHelper.GetDpi(OverlayRoot).DpiScaleX; }
        catch (Exception) { dpiScale = 1; }

        // While dragging, the render transform carries the drag translation; resetting it here would
        // snap the content back mid-drag.
        SubtitleImage.Margin = new Thickness(videoRect.X, videoRect.Y, width - videoRect.Right, height - videoRect.Bottom);
        SubtitleImage.Width = videoRect.Width;
        SubtitleImage.Height = videoRect.Height;
        if (!draggingSubtitle) ApplyImageTransform(0);
        ApplyOverlay();

        var (viewWidth, viewHeight) = OverlayPixelSize;
        // Listeners receive the viewport in device pixels, and only when both sides are nonzero.
        if (viewWidth > 0 && viewHeight > 0) OverlayViewportChanged?.Invoke(viewWidth, viewHeight);
    }

    /// <summary>True when p lies over the subtitle raster's inked bounds (in overlay control coordinates).</summary>
    bool HitsSubtitle(Point p)
    {
        if (raster is not { IsEmpty: false } r || SubtitleImage.Visibility != Visibility.Visible || r.Width <= 0) return false;

        // Map the point back through the rotation around the video centre.
        Point center = new(videoRect.X + videoRect.Width / 2.0, videoRect.Y + videoRect.Height / 2.0);
        var (contentX, contentY) = PreviewTransform.ScreenToContent(p.X - center.X, p.Y - center.Y, rotation);
        p = new Point(center.X + contentX, center.Y + contentY);

        // Raster pixels are mapped to DIPs. Right and Bottom are inclusive, hence +1, and 6 DIPs
        // of slack are added on each side. For example, a raster 1920 wide shown 960 wide gives sx
        // = 0.5; ink from 100 to 299 becomes 200 * 0.5 + 12 = 112 DIPs wide.
        double sx = videoRect.Width / r.Width, sy = videoRect.Height / r.Height;
        Rect hit = new(videoRect.X + r.Left * sx - 6, videoRect.Y + r.Top * sy - 6,
            (r.Right - r.Left + 1) * sx + 12, (r.Bottom - r.Top + 1) * sy + 12);
        return hit.Contains(p);
    }

    void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A running drag is cancelled first so mouse capture is released before the window mode
        // changes.
        if (e.ClickCount == 2 && ToggleFullScreenOnDoubleClick && IsMediaLoaded)
        {
            if (draggingSubtitle) EndSubtitleDrag(cancelled: true);
            IsFullScreen = !IsFullScreen;
            e.Handled = true;
            return;
        }
        // The second click of a double-click has ClickCount 2, so it never starts a drag.
        if (e.ClickCount != 1 || !HitsSubtitle(e.GetPosition(OverlayRoot))) return;

        draggingSubtitle = true;
        dragStart = e.GetPosition(OverlayRoot);
        // Capture keeps move and up events arriving when the pointer leaves the overlay mid-drag.
        OverlayRoot.CaptureMouse();
        PositionDragStarted?.Invoke();
        e.Handled = true;
    }

    void OnOverlayMouseMove(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(OverlayRoot);
        if (!draggingSubtitle)
        {
            OverlayRoot.Cursor = HitsSubtitle(p) ? Cursors.SizeNS : null;
            return;
        }
        if (videoRect.Height <= 0) return;

        // Live feedback along the content's vertical axis.
        double contentDy = PreviewTransform.ScreenToContent(p.X - dragStart.X, p.Y - dragStart.Y, rotation).Item2;
        ApplyImageTransform(contentDy);

        // Report the drag as a fraction of the video height, upward positive.
        PositionDragDelta?.Invoke(-contentDy / videoRect.Height);
    }

    void OnOverlayMouseUp(object sender, MouseButtonEventArgs e) { if (draggingSubtitle) EndSubtitleDrag(cancelled: false); }
    void OnOverlayMouseLeave(object sender, MouseEventArgs e) { if (!draggingSubtitle) OverlayRoot.Cursor = null; }

    /// <summary>
    /// Ends a subtitle drag; a cancelled drag drops its translation.
    /// </summary>
    void EndSubtitleDrag(bool cancelled)
    {
        // The flag is cleared before the capture is released, so the mouse events raised by the
        // release do not see an active drag.
        draggingSubtitle = false;
        OverlayRoot.ReleaseMouseCapture();
        OverlayRoot.Cursor = null;
        if (cancelled) ApplyImageTransform(0);
        PositionDragEnded?.Invoke();
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the control re-enters the tree; the player is created only
        // once.
        if (player is not null) { if (IsMediaLoaded) tick.Start(); return; }
        if (!PlayerEngine.IsAvailable) { ShowNotice(Core.Localization.LocText.Lf("预览不可用：{0}\n转换功能不受影响。", PlayerEngine.Error!)); return; }

        FlyleafLib.Config config = new();
        // With AutoPlay off, opening a file leaves it paused on its first frame.
        config.Player.AutoPlay = false;
        player = new Player(config);

        player.PropertyChanged += OnPlayerPropertyChanged;
        // The open result is handled on the UI thread because it touches controls.
        player.OpenCompleted += (_, args) => Dispatcher.BeginInvoke(() => OnOpenCompleted(args));

        // Rotation and speed set before the player existed are applied now.
        if (rotation != 0) player.Config.Video.Rotation = (uint)rotation;
        if (speed != 1) player.Speed = speed;

        Host.Player = player;

        if (Host.Surface is { } surface) HookWindow(surface, dropTarget: true);
        if (Host.Overlay is { } overlay) HookWindow(overlay, dropTarget: false);
        // Flyleaf can re-create its windows; the new ones are wired here, and the hooked set keeps
        // the old ones from being wired twice.
        Host.SurfaceCreated += (_, _) => { if (Host.Surface is { } s) HookWindow(s, dropTarget: true); };
        Host.OverlayCreated += (_, _) => { if (Host.Overlay is { } o) HookWindow(o, dropTarget: false); };

        // The root window is added to the same set so a repeated Loaded does not subscribe Escape
        // twice.
        if (Window.GetWindow(this) is { } root && hooked.Add(root)) root.PreviewKeyDown += OnEscape;

        // A file requested through Open before the player existed is opened now.
        if (openedPath is not null) Open(openedPath);
    }

    /// <summary>Escape leaves free window mode: full screen first, then detached.</summary>
    void OnEscape(object sender, KeyEventArgs ev)
    {
        // A hidden preview leaves Escape to the rest of the window.
        if (ev.Key != Key.Escape || !IsVisible) return;

        if (IsFullScreen) { IsFullScreen = false; ev.Handled = true; return; }
        if (IsDetached) { IsDetached = false; ev.Handled = true; }
    }

    /// <summary>
    /// Wires a Flyleaf window once per instance: file drop (surface only), Escape, and double-click full screen.
    /// </summary>
    void HookWindow(Window w, bool dropTarget)
    {
        if (!hooked.Add(w)) return;

        if (dropTarget)
        {
            w.AllowDrop = true;
            w.DragOver += (_, ev) =>
            {
                ev.Effects = ev.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                ev.Handled = true;
            };
            w.Drop += (_, ev) =>
            {
                // Only the first dropped file is used.
                if (ev.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths) FileDropped?.Invoke(paths[0]);
            };
        }

        w.PreviewKeyDown += OnEscape;
        w.PreviewMouseLeftButtonDown += (_, ev) =>
        {
            if (ev.ClickCount != 2 || !ToggleFullScreenOnDoubleClick || !IsMediaLoaded) return;
            IsFullScreen = !IsFullScreen;
            ev.Handled = true;
        };
    }

    /// <summary>
    /// Sizes the video frame and the transport bar.
    /// </summary>
    public void SetFrameSize(double width, double height, double transportWidth)
    {
        Frame.Width = Math.Max(0, width);
        Frame.Height = Math.Max(0, height);
        Transport.Width = Math.Max(0, transportWidth);
    }

    public void Open(string path)
    {
        openedPath = path;
        SetLoaded(false);       // cleared now, not on completion: nothing belonging to the previous clip shows while it opens
        if (player is null) return;

        ShowNotice(null);
        player.OpenAsync(path, true, true, true, true);
    }

    public void Close()
    {
        openedPath = null;
        SetLoaded(false);
        player?.Stop();
        ShowNotice(null);
    }

    void OnOpenCompleted(OpenCompletedArgs args)
    {
        if (player is null) return;

        if (!args.Success)
        {
            Services.AppLog.Write("player", "open failed: " + args.Url + " :: " + args.Error);
            ShowNotice(Core.Localization.LocText.L("这个文件无法预览。\n转换功能不受影响。"));
            return;
        }

        // A file with no picture is a normal open: the notice says so and the transport stays usable for the audio.
        ShowNotice(player.Video.IsOpened ? null : Core.Localization.LocText.L("这个文件没有画面，只能预览声音。"));

        // Show the first frame.
        player.SeekAccurate(0);
        if (player.Speed != speed) player.Speed = speed;

        // Flyleaf reports duration in ticks; the slider thinks in seconds.
        Seek.Maximum = Math.Max(0.001, Playhead.ToSeconds(player.Duration));
        SetLoaded(true);
        Refresh();
    }

    void SetLoaded(bool loaded)
    {
        IsMediaLoaded = loaded;
        SetTransportEnabled(loaded);
        if (loaded) tick.Start();
        else
        {
            tick.Stop();
            // updatingSlider stops this programmatic reset from triggering a seek in
            // OnSeekValueChanged.
            updatingSlider = true; Seek.Value = 0; updatingSlider = false;
            TimeText.Text = Playhead.TransportText(0, 0);
        }
        ApplyOverlay();
        LoadedChanged?.Invoke();
    }

    void SetTransportEnabled(bool enabled)
    {
        PlayPauseButton.IsEnabled = enabled;
        Seek.IsEnabled = enabled;
    }

    Core.Localization.LocText? notice;

    void ShowNotice(Core.Localization.LocText? text)
    {
        notice = text;
        Notice.Text = text?.ToString() ?? "";
        Notice.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnLanguageChanged()
    {
        Notice.Text = notice?.ToString() ?? "";
        if (player is null || !IsMediaLoaded) PlayPauseButton.Content = Core.Localization.Loc.L("播放");
        Refresh();
    }

    // Status may change on an engine thread; refresh on the UI thread.
    void OnPlayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Player.Status)) return;
        Dispatcher.BeginInvoke(Refresh);
    }

    void Refresh()
    {
        if (player is null || !IsMediaLoaded) return;

        PlayPauseButton.Content = player.Status == Status.Playing ? Core.Localization.Loc.L("暂停") : Core.Localization.Loc.L("播放");
        double duration = Playhead.ToSeconds(player.Duration);
        TimeText.Text = Playhead.TransportText(player.CurTime, duration);
        // While the user drags the thumb, the tick does not move the slider under the pointer.
        if (!dragging)
        {
            updatingSlider = true;
            // The value is clamped so a playhead slightly past the reported duration stays within
            // the slider's range.
            Seek.Value = Math.Clamp(Playhead.ToSeconds(player.CurTime), 0, Seek.Maximum);
            updatingSlider = false;
        }
        PositionChanged?.Invoke(player.CurTime);
    }

    void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (player is null || !IsMediaLoaded) return;
        if (player.Status == Status.Playing) Pause();
        else Play();
        Refresh();
    }

    public void Play()
    {
        if (player is null || !IsMediaLoaded) return;
        // Playing after the end restarts from the beginning.
        if (player.Status == Status.Ended) player.SeekAccurate(0);
        player.Play();
    }

    public void Pause()
    {
        if (player is null || player.Status != Status.Playing) return;
        player.Pause();
        player.SeekAccurate(Playhead.RealignSeekMs(player.CurTime));
    }

    /// <summary>
    /// Seeks to a position in seconds, clamped to the media's duration.
    /// </summary>
    public void SeekToSeconds(double seconds)
    {
        if (player is null || !IsMediaLoaded) return;
        seconds = Math.Clamp(seconds, 0, Math.Max(0, DurationSeconds));
        // SeekAccurate takes milliseconds, e.g. 12.3456 s becomes 12346.
        player.SeekAccurate((int)Math.Round(seconds * 1000));
        Refresh();
    }

    /// <summary>
    /// Seeks relative to the playhead.
    /// </summary>
    public void SeekBy(double deltaSeconds)
    {
        if (player is null || !IsMediaLoaded) return;
        SeekToSeconds(Playhead.ToSeconds(player.CurTime) + deltaSeconds);
    }

    // ---- slider ----

    void OnSeekValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updatingSlider || player is null || !IsMediaLoaded) return;
        player.SeekAccurate((int)Math.Round(e.NewValue * 1000));
        // Update the readout right away rather than on the next tick.
        TimeText.Text = Playhead.TransportText((long)(e.NewValue * Playhead.TicksPerSecond), Playhead.ToSeconds(player.Duration));
    }

    void OnSeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => dragging = true;

    void OnSeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        dragging = false;
        // Resyncs the slider, which was frozen during the drag, with the playhead.
        Refresh();
    }

    public void DisposePlayer()
    {
        tick.Stop();
        // After this, player is null and every public operation returns early.
        player?.Dispose();
        player = null;
    }
}
