/*
 * Code-behind for a WPF page that connects a SubtitleViewModel to a preview player control
 * (Preview) and a cue list. When the DataContext changes, the page subscribes to the view model's
 * events and forwards them to the player, and player events flow back as playhead moves,
 * window-state changes and overlay refreshes. The subtitle overlay works by taking the cue at the
 * playhead, building a single-cue ASS script and rendering it through an ffmpeg-backed renderer
 * into a raster. Rasters are keyed by script and pixel size, cached, cancelled when a newer
 * request replaces them, and the next cue is prefetched. List selection is mirrored both ways
 * under a guard flag, and inspector fields commit on Enter or on losing focus.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galvilia.App.Services;
using Galvilia.App.ViewModels;
using Galvilia.Core.Ffmpeg;
using Galvilia.Core.Presentation;
using Galvilia.Core.Subtitles;

namespace Galvilia.App.Views;

public partial class SubtitlePage : UserControl
{
    /// <summary>
    /// Current view model; OnDataContextChanged unsubscribes the previous one before replacing it,
    /// so handlers never serve two view models at once.
    /// </summary>
    private SubtitleViewModel? vm;
    /// <summary>
    /// True only while ApplySelectionFromDocument edits the list, so OnCueSelectionChanged ignores
    /// those programmatic changes.
    /// </summary>
    private bool syncingSelection;
    private const double PreviewMaxHeight = 360;
    private const double PreviewMinHeight = 90;
    /// <summary>
    /// Created lazily on the first overlay that needs rendering; stays null while ffmpeg cannot be
    /// located, and then no subtitle raster is ever shown.
    /// </summary>
    private SubtitleOverlayRenderer? renderer;
    private double playheadSeconds;
    /// <summary>
    /// Key of the raster currently on screen, or null when the overlay is empty; pendingKey is the
    /// key of the render still in flight.
    /// </summary>
    private string? shownKey;
    private string? pendingKey;
    /// <summary>
    /// Token of the latest render; cancelling it marks that render's result as stale so it is never
    /// displayed.
    /// </summary>
    private CancellationTokenSource? overlayCts;
    /// <summary>
    /// Each appearance change restarts this 60 ms timer, so a burst of changes arriving less than
    /// 60 ms apart ends in a single forced refresh.
    /// </summary>
    private readonly DispatcherTimer overlayDebounce = new() { Interval = TimeSpan.FromMilliseconds(60) };

    public SubtitlePage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Preview.ToggleFullScreenOnDoubleClick = true;
        Preview.PositionChanged += ticks =>
        {
            // Every position change triggers a refresh; RefreshOverlay returns early when the
            // resulting key equals the shown one, so steady playback within one cue costs no
            // render.
            playheadSeconds = Playhead.ToSeconds(ticks);
            RefreshOverlay();
        };
        Preview.FileDropped += async f =>
        { if (vm is not null) await vm.ImportDroppedAsync([f]); };
        Preview.FullScreenChanged += () =>
        { if (vm is not null && vm.IsFullScreen != Preview.IsFullScreen) vm.IsFullScreen = Preview.IsFullScreen; };
        Preview.DetachedChanged += () =>
        { if (vm is not null && vm.IsDetached != Preview.IsDetached) vm.IsDetached = Preview.IsDetached; };
        // Loading media changes IsMediaLoaded and the overlay pixel size, so the preview is
        // resized first and then the overlay is recomputed.
        Preview.LoadedChanged += () => { ApplyPreviewSize(); RefreshOverlay(); };
        Preview.OverlayViewportChanged += (_, _) => RefreshOverlay();
        Preview.PositionDragStarted += () => vm?.BeginPositionDrag();
        Preview.PositionDragDelta += delta => vm?.DragPosition(delta);
        // Forced because the key may be unchanged while the shown raster still has to be redrawn
        // after the drag.
        Preview.PositionDragEnded += () => { vm?.EndPositionDrag(); RefreshOverlay(force: true); };
        // Stopping in Tick makes the debounce fire once instead of repeating every 60 ms.
        overlayDebounce.Tick += (_, _) => { overlayDebounce.Stop(); RefreshOverlay(force: true); };
    }

    private void OnAppearanceChanged()
    {
        // Slider drags and presets fire in bursts; coalesce them into one render per settled
        // value instead of spawning an ffmpeg process for every intermediate step.
        overlayDebounce.Stop();
        overlayDebounce.Start();
    }

    private async void RefreshOverlay(bool force = false)
    {
        if (vm is null) return;
        var (w, h) = Preview.OverlayPixelSize;
        // No cue is looked up without loaded media, with a zero-sized viewport, or with the
        // overlay hidden; each of these leads to clearing.
        var cue = Preview.IsMediaLoaded && w > 0 && h > 0 && vm.IsOverlayVisible
            ? vm.OverlayCueAt(playheadSeconds)
            : null;
        var ass = cue is null ? null : vm.BuildSingleAss(cue);

        if (ass is null)
        {
            // Clears only if something is shown or a refresh is forced, so every position tick
            // without a cue does not reset the raster again.
            if (shownKey is not null || force)
            {
                shownKey = null;
                pendingKey = null;
                // Cancelling makes an in-flight render return at its cancellation check instead of
                // putting a stale subtitle over the cleared overlay.
                overlayCts?.Cancel();
                Preview.SetOverlayRaster(null);
            }
            return;
        }

        // Because ??= assigns only while renderer is null, Locate is retried on every refresh
        // until ffmpeg is found.
        renderer ??= FfmpegPaths.Locate(AppContext.BaseDirectory) is { } paths
            ? new SubtitleOverlayRenderer(paths, AppPaths.FontsDir) : null;
        if (renderer is null) return;

        // The key depends on both the script text and the pixel size, so a style change or a
        // resize produces a new key and a new render.
        var key = SubtitleOverlayRenderer.KeyFor(ass, w, h);
        if (key == shownKey && !force) return;

        var cached = renderer.Cached(key);
        if (cached is not null)
        {
            // Cancels any render of another key, so a slower earlier request cannot overwrite this
            // cached raster when it completes.
            overlayCts?.Cancel();
            pendingKey = null;
            shownKey = key;
            Preview.SetOverlayRaster(cached);
            Prefetch(w, h);
            return;
        }
        if (key == pendingKey) return; // same frame already being rendered

        overlayCts?.Cancel();
        // Every render gets its own source; the previous one was cancelled just above.
        var cts = overlayCts = new CancellationTokenSource();
        pendingKey = key;
        try
        {
            var raster = await renderer.RenderAsync(key, ass!, w, h, cts.Token);
            // After the await, a newer request or a clear may have replaced this one, and showing
            // the raster would undo that newer state.
            if (cts.IsCancellationRequested) return;
            shownKey = key;
            Preview.SetOverlayRaster(raster);
            Prefetch(w, h);
        }
        catch (OperationCanceledException)
        {
            // A newer request superseded this one — expected during fast playback.
        }
        catch (Exception ex)
        {
            // A render fault must never reach the UI-thread exception handler. Log it, clear the
            // subtitle rather than show the previous one at the wrong size, and let the next
            // request try again.
            AppLog.Write("subtitles", "overlay render failed: " + ex.Message);
            // Only the latest request may clear the overlay; a superseded one leaves the newer
            // state alone.
            if (!cts.IsCancellationRequested)
            {
                shownKey = null;
                Preview.SetOverlayRaster(null);
            }
        }
        finally
        {
            // pendingKey is reset only if this render is still the latest; otherwise it belongs to
            // the newer request and must remain.
            if (ReferenceEquals(overlayCts, cts)) pendingKey = null;
        }
    }

    /// <summary>
    /// Renders the next cue at the current size into the renderer's cache and discards the result,
    /// so RefreshOverlay takes the cached path when playback reaches that cue.
    /// </summary>
    private async void Prefetch(int w, int h)
    {
        if (vm is null || renderer is null) return;
        var next = vm.NextOverlayCueAfter(playheadSeconds);
        if (next is null) return;
        var ass = vm.BuildSingleAss(next);
        if (ass is null) return;
        var key = SubtitleOverlayRenderer.KeyFor(ass, w, h);
        // Skips the render when it is already cached; failures are only logged because nothing on
        // screen depends on them.
        if (renderer.Cached(key) is not null) return;
        try
        {
            // No cancellation: it is opportunistic and the render is process-bound either way.
            await renderer.RenderAsync(key, ass, w, h, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.Write("subtitles", "overlay prefetch failed: " + ex.Message);
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (vm is not null)
        {
            // Each subscription is removed here to mirror the one added below, and PlayheadTicks
            // is cleared so the old view model no longer reads this player.
            vm.PropertyChanged -= OnVmPropertyChanged;
            vm.SeekRequested -= Preview.SeekToSeconds;
            vm.SeekByRequested -= Preview.SeekBy;
            vm.PlayRequested -= Preview.Play;
            vm.PauseRequested -= Preview.Pause;
            vm.RevealRequested -= Reveal;
            vm.SelectionSynced -= ApplySelectionFromDocument;
            vm.AppearanceChanged -= OnAppearanceChanged;
            vm.PlayheadTicks = null;
        }

        vm = e.NewValue as SubtitleViewModel;
        if (vm is null) return;

        vm.PropertyChanged += OnVmPropertyChanged;
        vm.SeekRequested += Preview.SeekToSeconds;
        vm.SeekByRequested += Preview.SeekBy;
        vm.PlayRequested += Preview.Play;
        vm.PauseRequested += Preview.Pause;
        vm.RevealRequested += Reveal;
        vm.SelectionSynced += ApplySelectionFromDocument;
        vm.AppearanceChanged += OnAppearanceChanged;
        // Lets the view model pull the current player position on demand instead of tracking it.
        vm.PlayheadTicks = () => Preview.CurrentTicks;
        // PropertyChanged reports only later changes, so the initial overlay, rotation and speed
        // are pushed here once.
        Preview.OverlayEnabled = vm.IsOverlayVisible;
        Preview.Rotation = vm.PreviewRotation;
        Preview.Speed = vm.PreviewSpeed;

        if (vm.VideoPath is { } video) Preview.Open(video);
        ApplySelectionFromDocument();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (vm is null) return;
        switch (e.PropertyName)
        {
            case nameof(SubtitleViewModel.VideoPath):
                if (vm.VideoPath is { } video) Preview.Open(video);
                else
                {
                    // Full-screen and detached modes are left before closing, so no empty window
                    // stays behind.
                    Preview.IsFullScreen = false;
                    Preview.IsDetached = false;
                    Preview.Close();
                }
                // A different video can have a different aspect ratio, so the frame size is
                // recomputed.
                ApplyPreviewSize();
                break;
            case nameof(SubtitleViewModel.Video):
                ApplyPreviewSize();
                break;
            case nameof(SubtitleViewModel.IsOverlayVisible):
                Preview.OverlayEnabled = vm.IsOverlayVisible;
                // Forced so that hiding clears the overlay and showing renders it, even if the key
                // is unchanged.
                RefreshOverlay(force: true);
                break;
            case nameof(SubtitleViewModel.PreviewRotation):
                Preview.Rotation = vm.PreviewRotation;
                AppLog.Write("player", $"preview rotation {vm.PreviewRotation}");
                break;
            case nameof(SubtitleViewModel.PreviewSpeed):
                Preview.Speed = vm.PreviewSpeed;
                AppLog.Write("player", $"preview speed {vm.PreviewSpeed}");
                break;
            case nameof(SubtitleViewModel.IsDetached):
                if (Preview.IsDetached != vm.IsDetached)
                    Preview.IsDetached = vm.IsDetached;
                break;
            case nameof(SubtitleViewModel.IsFullScreen):
                if (Preview.IsFullScreen != vm.IsFullScreen)
                    Preview.IsFullScreen = vm.IsFullScreen;
                break;
            case nameof(SubtitleViewModel.Rows):
                // A rebuilt row list loses the list's selection; restore it from the selected ids.
                ApplySelectionFromDocument();
                break;
        }
    }

    // ---------- Overlay player ----------

    /// <summary>Silences stream and exits window when the Shell switches tab.</summary>
    public void LeaveTab()
    {
        // Pauses playback and returns the player to the page when another tab becomes active.
        Preview.Pause();
        if (Preview.IsFullScreen) Preview.IsFullScreen = false;
        if (Preview.IsDetached) Preview.IsDetached = false;
    }

    public void DisposePlayer() => Preview.DisposePlayer();

    // ---------- Layout ----------

    private const double RightColumnMinWidth = 380;

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Content area = page width minus the tab view's page padding; the left column may grow
        // only as far as the right column keeps its minimum width.
        var contentWidth = e.NewSize.Width - 36;
        // Example: page width 1000 gives content 964 and 964 − 8 − 380 = 576, clamped to 520; page
        // width 600 gives 176, raised to 240.
        LeftCol.MaxWidth = Math.Clamp(contentWidth - 8 - RightColumnMinWidth, 240, 520);
    }

    private void OnLeftColumnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyPreviewSize();

    /// <summary>
    /// The preview fills the column width; its height follows the video's aspect ratio
    /// (16:9 when unknown), clamped between the minimum and maximum preview height.
    /// </summary>
    private void ApplyPreviewSize()
    {
        var width = LeftColumn.ActualWidth;
        // Returns before the first layout pass, while the column width is still zero.
        if (width <= 0) return;
        var stream = vm?.Video?.PrimaryVideo;
        double aspect = stream is { Width: > 0, Height: > 0 }
            ? (double)stream.Width / stream.Height
            : 16.0 / 9;
        // Example: width 480 at 16:9 gives 270 and is kept; a 9:16 portrait video gives 853,
        // clamped to 360.
        var height = Math.Clamp(width / aspect, PreviewMinHeight, PreviewMaxHeight);
        Preview.SetFrameSize(width, height, width);
        Preview.SetVideoAspect(aspect);
    }

    private void OnCueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingSelection || vm is null) return;
        // The last added row is the clicked one; when the selection only shrank, clicked is null.
        var clicked = e.AddedItems.Count > 0 ? (e.AddedItems[^1] as CueRowViewModel)?.Id : null;
        vm.SetSelectionFromView(CueList.SelectedItems.Cast<CueRowViewModel>().Select(r => r.Id).ToList(), clicked);
    }

    /// <summary>
    /// Projects the document's selection onto the list selection. Programmatic changes are
    /// not reported back to the view model, so there are no feedback loops.
    /// </summary>
    private void ApplySelectionFromDocument()
    {
        if (vm is null) return;
        var want = vm.SelectedIds;
        // When the list already holds exactly the wanted ids, nothing is done, so the selection is
        // not cleared and rebuilt for no reason.
        if (CueList.SelectedItems.Count == want.Count && CueList.SelectedItems.Cast<CueRowViewModel>().All(r => want.Contains(r.Id)))
            return;

        syncingSelection = true;
        // The finally block resets the flag even if adding a row throws, so later user selections
        // are still reported.
        try
        {
            CueList.SelectedItems.Clear();
            if (want.Count > 0)
                foreach (var row in vm.RowList)
                    if (want.Contains(row.Id)) CueList.SelectedItems.Add(row);
        }
        finally { syncingSelection = false; }
    }

    /// <summary>Keep the entry visible when jumping/selecting far below/above in the list.</summary>
    private void Reveal(Guid id)
    {
        var row = vm?.RowList.FirstOrDefault(r => r.Id == id);
        if (row is not null) CueList.ScrollIntoView(row);
    }

    private void OnCueListKeyDown(object sender, KeyEventArgs e)
    {
        // Only a bare Up or Down key is taken; with modifiers the list's own handling applies.
        if (vm is null || (e.Key is not (Key.Down or Key.Up)) || Keyboard.Modifiers != ModifierKeys.None) return;
        if (vm.MoveSelection(e.Key == Key.Down) is { } id) Reveal(id);
        // Set even when MoveSelection returns null, so the ListBox never runs its own arrow-key
        // navigation here.
        e.Handled = true;
    }

    /// <summary>Double-click on an entry: seek playback to that cue.</summary>
    private void OnCueListPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (vm is null || e.ClickCount != 2) return;
        // Walks from the clicked element up to its ListBoxItem; a double-click outside any item
        // does nothing.
        if (ItemsControl.ContainerFromElement(CueList, e.OriginalSource as DependencyObject) is ListBoxItem container &&
            container.DataContext is CueRowViewModel row)
            vm.SeekToCueCommand.Execute(row);
    }

    private void OnCueListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (vm is not null)
            vm.SetAvailableListWidth(Math.Max(0, e.NewSize.Width - vm.RowPadding.Left - vm.RowPadding.Right - 12));
    }

    // ---------- Column resizing (drag) ----------

    private double dragOriginX, dragStart, dragStartOther;

    private void OnColumnDragStarted(object sender, DragStartedEventArgs e)
    {
        if (vm is null || sender is not Thumb { Tag: string tag }) return;
        // Page-level origin from Mouse.GetPosition, independent of the sender. Note:
        // PreferredWidths is the user-chosen width (the layout column may be stretched beyond
        // it); the actual width would give a jump.
        dragOriginX = Mouse.GetPosition(this).X;
        var w = vm.PreferredWidths;
        (dragStart, dragStartOther) = tag switch
        {
            "TimeRight" => (w.Time, 0d),
            "ContentRight" => (w.CharCount, 0d),
            "CharCountRight" => (w.CharCount, w.CharsPerSecond),
            "ActionLeft" => (w.Action, 0d),
            _ => (0d, 0d)
        };
    }

    private void OnColumnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (vm is null || sender is not Thumb { Tag: string tag }) return;
        // The thumb's tag must name a ColumnResizeKind member; any other tag makes the drag do
        // nothing.
        if (!Enum.TryParse(tag, out Galvilia.App.ViewModels.ColumnResizeKind kind)) return;
        var current = Mouse.GetPosition(this).X;
        // Passes the total offset from the drag origin, not the step delta that DragDeltaEventArgs
        // carries.
        vm.ResizeColumn(kind, dragStart, dragStartOther, current - dragOriginX);
    }

    // ---------- Inspector handlers ----------

    private void OnStartKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Losing focus commits as well, so an edit is kept even when the field is left without
        // pressing Enter.
        vm?.CommitStart();
        e.Handled = true;
    }

    private void OnEndKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        vm?.CommitEnd();
        e.Handled = true;
    }

    private void OnStartLostFocus(object sender, RoutedEventArgs e) => vm?.CommitStart();

    private void OnEndLostFocus(object sender, RoutedEventArgs e) => vm?.CommitEnd();

    private void OnTextKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits; Shift+Enter is newline.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        vm?.CommitText();
        e.Handled = true;
    }

    private void OnTranslatedKeyDown(object sender, KeyEventArgs e)
    {
        // Same rule as the text field: Enter commits and Shift+Enter is left to the box as a
        // newline.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        vm?.CommitTranslated();
        e.Handled = true;
    }

    /// <summary>The log box scrolls to its bottom as new lines arrive.</summary>
    private void OnBurnLogTextChanged(object sender, TextChangedEventArgs e)
        => ((TextBox)sender).ScrollToEnd();

    /// <summary>
    /// Commits the edit when focus leaves the field, matching the Enter path.
    /// </summary>
    private void OnTextLostFocus(object sender, RoutedEventArgs e) => vm?.CommitText();

    private void OnTranslatedLostFocus(object sender, RoutedEventArgs e) => vm?.CommitTranslated();

    private void OnThresholdKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter commits the threshold; losing focus commits it too.
        vm?.CommitThreshold();
        e.Handled = true;
    }

    private void OnThresholdLostFocus(object sender, RoutedEventArgs e) => vm?.CommitThreshold();

    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        // Assigned on every open, so the menu's bindings always see the current view model.
        ExportMenu.DataContext = vm;
        ExportMenu.PlacementTarget = SubExportMenu;
        ExportMenu.Placement = PlacementMode.Bottom;
        ExportMenu.IsOpen = true;
    }
}
