/*
 * Runs the in-game large-map marker loop. StartAsync prepares or reuses a tracking engine for the
 * view. WaitForGameAsync polls each second until a capturable game window appears, then leases the
 * shared capture. A 50 ms timer then hands the newest frame to a background task, and that task's
 * marks are shown on the overlay. A generation number, raised by Invalidate, ties each frame and
 * result to the state it began under, so older work is dropped. Stop tears this down and either
 * caches the engine or disposes it after any running task.
 */
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrineVel.App.MapTracking;
using BrineVel.Core;
using BrineVel.Platform.Windows;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Owns one in-game large-map run: the marker overlay, the filter panel and the detail window over
/// the game, the shared game capture and the large-map tracking. All state is touched on the
/// dispatcher thread, and at most one tracking run is in flight.
/// </summary>
internal sealed class InGameMapSession : IDisposable
{
    /// <summary>
    /// Used to show markers only while the game window is in front.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    private readonly Func<WindowTarget?> findTarget;
    private readonly Func<bool> isAuthorized;
    /// <summary>
    /// This is taken at construction, so the session must be built on the UI thread that tracking
    /// results are posted back to.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Runs only between a successful game connection and Stop or the game closing.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly InGameMapOverlay overlay = new();
    private readonly InGameMapPanel panel = new();
    private readonly InGameMapDetailWindow detail = new();
    private readonly PreparedMapCache<MapTrackingEngine> prepared = new(2);
    /// <summary>
    /// Stop cancels this, which ends any preparation or game wait still running.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private MapTrackingEngine? engine;
    private PreparedMapKey? preparedKey;
    private MapCaptureLease? capture;
    /// <summary>
    /// The last tracking task; Tick starts none while it runs, so at most one frame is processed at
    /// a time.
    /// </summary>
    private Task? processing;
    /// <summary>
    /// Frames must match this generation, window bounds, DPI and capture geometry revision to be
    /// tracked; it resets to default when the capture is released.
    /// </summary>
    private MapCaptureIdentity identity;
    private nint target;
    /// <summary>
    /// Raised by every Invalidate; a result carrying another value is discarded.
    /// </summary>
    private long generation;
    private bool disposed, hidden, cluster = true, sidebarEnabled = true, automaticFloor = true;
    private int? displayMode;
    private string directory = "";
    private MapCatalog? catalog;
    private MapCatalogView? view;
    private MapCatalogPoint[] points = [];
    private IReadOnlyDictionary<string, BitmapSource> icons = new Dictionary<string, BitmapSource>();
    /// <summary>
    /// The view id a floor label last switched to, so the same label does not switch again.
    /// </summary>
    private string? automaticViewId;
    /// <summary>
    /// Report skips a message equal to this one, and the panel shows it.
    /// </summary>
    private string status = "";

    internal event Action<bool>? HiddenChanged;
    internal event Action<string>? StatusChanged;
    internal event Action<string>? ViewSelected;
    internal event Action<string>? AutomaticViewSelected;
    internal event Action<string>? CategoryToggled;
    internal event Action<string[]>? GroupSelected;
    internal event Action<string[]>? GroupDeselected;

    internal InGameMapSession(Func<WindowTarget?>? findTarget, Func<bool> isAuthorized)
    {
        // Without a finder, the default game-window lookup is used.
        this.findTarget = findTarget ?? WindowTargetCatalog.FindDeltaForceGameWindow;
        this.isAuthorized = isAuthorized;
        timer.Tick += (_, _) => Tick();
        overlay.ToggleRequested += ToggleHidden;
        // The overlay asks before each interaction, so changes to hidden or display mode apply at
        // once.
        overlay.CanInteract = () => Interactive;
        // Clicks that arrive after the session stopped being interactive are ignored.
        overlay.PointClicked += mark => { if (Interactive) detail.Open(directory, mark.Points, identity.Bounds); };
        panel.ViewSelected += id => ViewSelected?.Invoke(id);
        panel.CategoryToggled += category => CategoryToggled?.Invoke(category);
        panel.GroupSelected += names => GroupSelected?.Invoke(names);
        panel.GroupDeselected += names => GroupDeselected?.Invoke(names);
        panel.HideRequested += ToggleHidden;
    }

    internal bool Hidden => hidden;

    internal bool SidebarEnabled
    {
        get => sidebarEnabled;
        // Turning the sidebar off hides the panel at once; turning it on leaves showing it to the
        // next tick.
        set { if (sidebarEnabled != value) { sidebarEnabled = value; if (!PanelAllowed) panel.Hide(); } }
    }

    /// <summary>
    /// 0 fullscreen, 1 borderless, 2 windowed, null not set. Fullscreen allows no clicks, so the
    /// panel and the detail window close and markers let input through.
    /// </summary>
    internal int? DisplayModeOverride
    {
        get => displayMode;
        // Fullscreen (0) turns off overlay input and closes the detail window and panel
        // immediately.
        set { displayMode = value; overlay.InteractionEnabled = Interactive; if (!Interactive) detail.Dismiss(); if (!PanelAllowed) panel.Hide(); }
    }

    /// <summary>
    /// Asks the shared capture for large-map floor labels while the current map supports them.
    /// </summary>
    internal bool AutomaticFloor
    {
        get => automaticFloor;
        // Clearing automaticViewId lets the current label switch views again; a connected capture
        // learns the new setting at once.
        set { automaticFloor = value; automaticViewId = null; if (capture is not null) capture.DetectFloorHints = WantsFloorHints; }
    }

    /// <summary>
    /// Floor labels are requested only when a catalog and view are loaded and the detector supports
    /// that pair.
    /// </summary>
    private bool WantsFloorHints => automaticFloor && catalog is not null && view is not null && MapFloorHintDetector.Supports(catalog, view);
    private bool Interactive => !hidden && displayMode != 0;
    private bool PanelAllowed => Interactive && sidebarEnabled;
    /// <summary>
    /// A zero target means no game is connected, which counts as not in front.
    /// </summary>
    private bool Foreground => target != 0 && GetForegroundWindow() == target;

    /// <summary>
    /// Listeners hear only changes, not the same message repeated every tick.
    /// </summary>
    private void Report(string message) { if (status == message) return; status = message; StatusChanged?.Invoke(message); }

    internal void ToggleHidden()
    {
        // Both hiding and showing invalidate, so shown markers always come from a fresh frame.
        hidden = !hidden;
        Invalidate();
        HiddenChanged?.Invoke(hidden);
        Report(hidden ? "大小地图点位已隐藏，Ctrl+Alt+M 恢复。" : "等待打开游戏大地图…");
    }

    internal void ConfigureAppearance(bool showNames, bool cluster, double markerSize, double opacity, bool sidebarLeft)
    {
        // Invalidating makes the next frame redraw with the new settings; each tracking task takes
        // its own copy of cluster.
        this.cluster = cluster;
        panel.SidebarLeft = sidebarLeft;
        overlay.ConfigureAppearance(showNames, markerSize, opacity);
        Invalidate();
    }

    private void Invalidate()
    {
        // Tracking runs started before this change carry the old generation and are discarded.
        generation++; identity = identity with { Generation = generation };
        // Dropping queued frames means the next tracked frame was captured after this change.
        overlay.Clear();
        capture?.Frames.Clear();
        if (!Interactive) detail.Dismiss();
        if (!PanelAllowed) panel.Hide();
    }

    internal void UpdatePoints(MapCatalog catalog, MapCatalogView view, IReadOnlyCollection<string> selected, IReadOnlyList<MapCatalogPoint> filtered)
    {
        this.catalog = catalog; this.view = view;
        // Only placed points can be drawn over the map.
        points = filtered.Where(p => p.IsPlaced).ToArray();
        // Until StartAsync has set icons, the panel gets an empty icon map.
        panel.Update(catalog.Views, view, selected, icons, catalog.CategoryIcons);
        if (capture is not null) capture.DetectFloorHints = WantsFloorHints;
        Invalidate();
        // Tracking keeps running, but it can produce no marks.
        if (points.Length == 0) Report("当前筛选没有可定位点位，请在筛选栏中选择。");
    }

    internal async Task StartAsync(string directory, MapCatalogView view, MapCatalog catalog, IReadOnlyCollection<string> selected,
        IReadOnlyList<MapCatalogPoint> filtered, IReadOnlyDictionary<string, BitmapSource> icons)
    {
        // The previous view's prepared engine stays cached, so switching back skips preparation.
        Stop(true);
        // A disposed session keeps no cached engines.
        if (disposed) { prepared.Clear(); return; }
        if (!isAuthorized()) { prepared.Clear(); Report("请先登录，再开启局内地图点位。"); return; }
        this.directory = directory; this.icons = icons; automaticViewId = null;
        // The scope joins the full directory path, map id and mode with "|".
        prepared.SetScope(Path.GetFullPath(directory) + "|" + view.MapId + "|" + view.Mode);
        UpdatePoints(catalog, view, selected, filtered);
        RuntimeLog.Write(RuntimeLogEvent.MapSession, RuntimeLogLevel.Info, new Dictionary<string, object?>
        { ["stage"] = "large_map_start", ["view_id"] = view.Id, ["placed_points"] = points.Length });
        // Without a base image nothing can be tracked, so no lifetime is created and the session
        // stays idle.
        if (view.Image is null) { Report("当前图层暂无底图，局内点位已暂停。"); return; }
        lifetime = new CancellationTokenSource();
        var cancellation = lifetime.Token;
        Report("正在准备" + view.MapName + "大地图…");
        try
        {
            var region = MapTrackingEngine.BuildingRegion(catalog, view);
            var key = PreparedMapKey.Create(directory, view, region);
            // A cached engine for this key is reused. Otherwise the image is loaded and decoded
            // off the UI thread, and a new engine is built for the view's building region.
            var candidate = await prepared.TakeAsync(key) ?? await Task.Run(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                MapCatalog.LoadImage(directory, view);
                using var image = Cv2.ImRead(key.Path, ImreadModes.Color);
                // ImRead signals failure with an empty Mat rather than an exception, so the check
                // is needed.
                if (image.Empty()) throw new InvalidDataException("地图图像无法解码。");
                return new MapTrackingEngine(image, region: region);
            });
            // A Stop or Dispose during preparation would otherwise leak an engine nobody holds.
            if (cancellation.IsCancellationRequested || disposed) { candidate.Dispose(); return; }
            engine = candidate; preparedKey = key;
            // A failed hotkey registration is only reported; the session carries on.
            if (!overlay.Prepare()) Report("Ctrl+Alt+M 已被其他程序占用，可在面板中隐藏点位。");
            await WgcCaptureSession.RequestBorderlessCaptureAccessAsync(cancellation);
            cancellation.ThrowIfCancellationRequested();
            await WaitForGameAsync(cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // A failure after cancellation belongs to a Stop already under way and is not
            // reported.
            if (cancellation.IsCancellationRequested) return;
            Stop();
            Report("局内地图无法启动：" + exception.Message);
        }
    }

    private async Task WaitForGameAsync(CancellationToken cancellation)
    {
        try
        {
            Report("局内地图已开启，等待游戏窗口…");
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                if (disposed) return;
                if (!isAuthorized()) { Stop(); Report("登录已失效，局内地图点位已关闭。"); return; }
                var game = findTarget();
                // Accepts only a window whose process name has the expected prefix and whose
                // desktop session allows capture.
                if (game != null && game.ProcessName.StartsWith("DeltaForce", StringComparison.OrdinalIgnoreCase)
                    && InteractiveDesktopSession.GetStatusForWindow(game.Handle).CanCapture)
                {
                    var pending = processing;
                    // Any earlier tracking task is awaited first, so none still runs when the new
                    // capture starts; its errors are ignored.
                    if (pending != null) try { await pending; } catch (Exception) { }
                    cancellation.ThrowIfCancellationRequested();
                    target = game.Handle;
                    // The lease is released by Stop or when the game closes.
                    capture = MapGameCapture.Acquire(target, MapCapturePurpose.LargeMap);
                    capture.DetectFloorHints = WantsFloorHints;
                    // Tracking starts afresh for every newly found window.
                    engine?.ResetTracking();
                    timer.Start();
                    Report("等待打开游戏大地图…");
                    return;
                }
                // Cancellation ends the delay and with it the wait.
                await Task.Delay(1000, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (cancellation.IsCancellationRequested) return;
            Stop();
            Report("局内地图连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// The capture publishes large-map frames only while the map page is confirmed; a page older
    /// than the tracker's 3 s verification limit counts as gone.
    /// </summary>
    private bool MapPageCurrent => capture?.Page is { } page && page.At <= DateTimeOffset.UtcNow
        && DateTimeOffset.UtcNow - page.At <= TimeSpan.FromSeconds(3) && MapGameCapture.ShouldPublish(MapCapturePurpose.LargeMap, page);

    private void Tick()
    {
        // Ticks before a connection, or after Stop, do nothing.
        if (capture is null || engine is null) return;
        try
        {
            if (!isAuthorized()) { Stop(); Report("登录已失效，局内地图点位已关闭。"); return; }
            if (capture.Statistics.TargetClosed)
            {
                // The game closed: release the capture and go back to waiting on the same lifetime.
                Invalidate(); timer.Stop(); capture.Dispose(); capture = null; target = 0; identity = default;
                // After a Stop there is no lifetime, and nothing restarts.
                if (lifetime != null) _ = WaitForGameAsync(lifetime.Token);
                return;
            }
            var snapshot = WindowOverlayTargetReader.Read(target, new TargetId("large-map"));
            // Markers show only while visible, with the game in front, the overlay able to present
            // and the map page current; otherwise everything is cleared on each tick.
            if (hidden || !Foreground || !snapshot.CanPresent || !MapPageCurrent)
            {
                Invalidate(); panel.Hide(); detail.Dismiss();
                if (!hidden) Report("等待打开游戏大地图…");
                return;
            }
            // Switching views restarts this session, so the rest of the tick belongs to the old view.
            if (FollowFloorHint(capture.Page)) return;
            // A move, resize, DPI change or new capture geometry invalidates. The identity is then
            // rebuilt with the new generation, so frames from the new geometry match it.
            if (identity.Bounds != snapshot.PhysicalBounds || identity.Dpi != snapshot.Dpi || identity.GeometryRevision != capture.Geometry?.Revision)
            {
                Invalidate();
                // A capture without geometry records revision −1.
                identity = new MapCaptureIdentity(generation, snapshot.PhysicalBounds, snapshot.Dpi, capture.Geometry?.Revision ?? -1);
            }
            if (PanelAllowed) panel.Present(snapshot.PhysicalBounds, status);
            overlay.InteractionEnabled = Interactive;
            // Frames are skipped rather than queued while a task runs, and only the newest is
            // taken.
            if (processing is { IsCompleted: false } || !capture.Frames.TryTakeLatest(out var frame) || frame is null) return;
            using (frame)
            {
                var next = new MapCaptureIdentity(generation, frame.TargetRect, frame.Dpi, frame.CaptureGeometryRevision);
                // A frame from other bounds, DPI or revision is dropped; the using block releases
                // its pixels.
                if (next != identity) return;
                // The worker gets its own copies, so later UI changes do not reach it.
                var pixels = frame.Retain(); var tracking = engine; var selection = points; var grouped = cluster;
                var width = frame.Width; var height = frame.Height; var at = frame.Timestamp;
                // Tracking runs on the thread pool and the continuation posts back to the
                // dispatcher. Unwrap makes processing complete only after that UI step has run.
                processing = Task.Run(() =>
                {
                    // This wrapper owns the retained pixels and frees them when the task ends.
                    using var source = new CapturedFrameMat(pixels);
                    var tracked = tracking.Process(source.Image, at);
                    // No transform means the map was not located, so there is nothing to project.
                    if (tracked.Transform is null) return (tracked, Marks: Array.Empty<MapOverlayMark>());
                    using var gray = MapMotion.Gray(source.Image);
                    return (tracked, Marks: Project(tracking, gray, tracked.Transform, selection, grouped));
                }).ContinueWith(task => dispatcher.InvokeAsync(() =>
                {
                    // A result from an older generation, a released capture or a disposed session
                    // is thrown away.
                    if (disposed || capture is null || next.Generation != generation) return;
                    if (!isAuthorized()) { Stop(); return; }
                    if (hidden || !Foreground || !MapPageCurrent) { Invalidate(); return; }
                    // A faulted or cancelled task hides the markers rather than leaving stale
                    // ones.
                    if (task.Status != TaskStatus.RanToCompletion) { Invalidate(); Report("大地图识别失败，点位已隐藏。"); return; }
                    var (tracked, marks) = task.Result;
                    if (tracked.Transform is null) { overlay.Clear(); Report(tracked.State); return; }
                    overlay.Present(next.Bounds, width, height, marks, icons);
                    // For example, 3 groups report the tracker's state followed by "· 3 组标记".
                    Report(marks.Length == 0 ? tracked.State + "，视野内无符合筛选的点位。" : $"{tracked.State} · {marks.Length} 组标记");
                }).Task).Unwrap();
            }
        }
        catch (Exception exception) { Stop(); Report("局内地图已停止：" + exception.Message); }
    }

    /// <summary>
    /// A confirmed floor label that names another view of this map switches to it, once per label.
    /// </summary>
    private bool FollowFloorHint(GamePageObservation? page)
    {
        // Only a label that is confirmed and not temporarily missing is followed.
        if (!automaticFloor || catalog is null || view is null || page?.FloorHint is not { Confirmed: true, TemporarilyMissing: false } hint) return false;
        var id = MapFloorHintDetector.Resolve(hint, catalog, view);
        // There is no switch when the label resolves to nothing, to the current view, or to the
        // view it already switched to.
        if (id is null || id == view.Id || id == automaticViewId) return false;
        automaticViewId = id;
        // Marks are cleared before the event is raised.
        Invalidate(); Report("已识别楼层，正在切换地图图层…");
        AutomaticViewSelected?.Invoke(id);
        return true;
    }

    /// <summary>
    /// Projects placed points into capture pixels, keeps those whose surroundings the frame shows,
    /// and with clustering folds points within 32 px into the first one's mark.
    /// </summary>
    internal static MapOverlayMark[] Project(MapTrackingEngine engine, Mat gray, double[] transform, MapCatalogPoint[] points, bool cluster)
    {
        // Coordinates are read with X!.Value and Y!.Value; the only caller shown passes placed
        // points.
        var visible = points.Select(p => (Point: p, At: MapRegistration.Transform(transform, p.X!.Value, p.Y!.Value)))
            .Where(p => engine.VisibleAt(gray, transform, p.At.X, p.At.Y)).ToList();
        var groups = new List<List<(MapCatalogPoint Point, Point2f At)>>();
        foreach (var item in visible)
        {
            // Grouping is greedy and in order: a point joins the first group whose first point
            // lies under 32 px away. With A at 0, B at 20 and C at 40 on a line, B joins A, but C
            // starts its own group even though it is 20 px from B.
            var group = cluster ? groups.FirstOrDefault(g => MapRegistration.Distance(g[0].At, item.At) < 32) : null;
            if (group is null) groups.Add([item]); else group.Add(item);
        }
        // A mark takes its name, icon and position from its group's first point and counts all
        // members. The flag is true if any member has either reference coordinate status.
        return groups.Select(g => new MapOverlayMark(g[0].Point.Name, g[0].Point.Icon, g[0].At.X, g[0].At.Y, g.Count,
            g.Any(p => p.Point.CoordinateStatus is "screenshot_reference" or "source_map_reference"))
        { Points = g.Select(p => p.Point).ToArray() }).ToArray();
    }

    internal void Stop(bool preservePrepared = false)
    {
        // Cancelling the lifetime ends a preparation or game wait that is still running.
        Invalidate(); timer.Stop(); lifetime?.Cancel(); lifetime?.Dispose(); lifetime = null;
        capture?.Dispose(); capture = null; target = 0; identity = default;
        panel.Hide(); detail.Dismiss(); overlay.ReleaseHotkey();
        var retired = engine; engine = null;
        var retiredKey = preparedKey; preparedKey = null;
        // An engine still used by a running task is disposed only after that task finishes.
        if (retired != null)
        {
            // When preserving, the engine is cached together with the pending task and a reset
            // callback.
            if (preservePrepared && retiredKey != null) prepared.Store(retiredKey, retired, processing, e => e.ResetForReuseAsync(), true);
            else if (processing is { IsCompleted: false } pending) _ = pending.ContinueWith(_ => retired.Dispose(), TaskScheduler.Default);
            else retired.Dispose();
        }
        // Without preservation, every cached engine is dropped as well.
        if (!preservePrepared) prepared.Clear();
        Report("局内地图点位已关闭");
    }

    public void Dispose()
    {
        if (disposed) return;
        // The early return makes disposal run once; Stop runs before disposed is set.
        Stop(); disposed = true;
        overlay.Close(); panel.Close(); detail.Close();
    }
}
