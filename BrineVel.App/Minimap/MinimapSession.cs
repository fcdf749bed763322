/*
 * Runs the minimap overlay. StartAsync prepares a tracker for the chosen map view, reusing a
 * cached one when the key matches, then polls for the game window and starts a 50 ms dispatcher
 * timer. Each Tick takes the latest frame, crops the minimap region and runs the tracker and point
 * projection on the thread pool. It then returns to the dispatcher and presents markers only if
 * the generation and capture identity still match. A throttled floor probe votes on the visible
 * floor and raises AutomaticViewSelected once a different floor is confirmed. Invalidate bumps the
 * generation so in-flight results are dropped.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using BrineVel.App.MapTracking;
using BrineVel.Core;
using BrineVel.Platform.Windows;
using OpenCvSharp;

namespace BrineVel.App.Minimap;

internal sealed class MinimapSession : IDisposable
{
    internal int PreparationCount { get; private set; }
    internal int PreparationCacheHits { get; private set; }
    internal event Action<string>? AutomaticViewSelected;
    internal long FloorProbeRuns { get; private set; }
    /// <summary>
    /// Read through Interlocked because thread-pool tasks increment trackerRuns, not the UI thread.
    /// </summary>
    internal long TrackerRuns { get => Interlocked.Read(ref trackerRuns); }
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    private readonly Func<bool> isAuthorized;
    private readonly Func<WindowTarget?> findTarget;
    private readonly Func<bool>? isForeground;
    /// <summary>
    /// Captured at construction, so the session must be built on the UI thread; every background
    /// result is marshalled back through this dispatcher.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly MiniOverlay overlay = new();
    private readonly MinimapGeometry geometry = new(218, 246, 175);
    private readonly PreparedMapCache<MinimapTracker> prepared = new(2);
    private readonly MinimapFloorVotes floorVotes = new();
    private CancellationTokenSource? lifetime;
    private MinimapTracker? tracker;
    private MapCatalogPoint[] points = Array.Empty<MapCatalogPoint>();
    private PreparedMapKey? preparedKey;
    private MapCaptureLease? capture;
    private Task? processing;
    private MinimapFloorProbe? floorProbe;
    private CancellationTokenSource? floorLifetime;
    private Task? floorWork;
    private string? floorScope;
    private DateTimeOffset nextFloorProbe;
    /// <summary>
    /// The generation, physical bounds, DPI and geometry revision a frame must match to be used;
    /// compared by value, so any field changing rejects the frame.
    /// </summary>
    private BrineVel.App.MapTracking.MapCaptureIdentity identity;
    private IntPtr target;
    /// <summary>
    /// generation goes up on every Invalidate; async work records the value it started with and is
    /// dropped if it has moved since.
    /// </summary>
    private long generation, trackerRuns;
    /// <summary>
    /// resetPending starts true so the first frame processed after start or invalidation resets the
    /// tracker.
    /// </summary>
    private bool disposed, resetPending = true, hidden;
    private DateTimeOffset lastPresented, lastLog;
    private string status = "";

    internal MinimapSession(Func<bool> isAuthorized, Func<WindowTarget?>? findTarget = null, Func<bool>? isForeground = null)
    { this.isAuthorized = isAuthorized; this.findTarget = findTarget ?? WindowTargetCatalog.FindDeltaForceGameWindow; this.isForeground = isForeground; timer.Tick += (_, _) => Tick(); }
    /// <summary>
    /// A view needs an image reference and a positive size, and is refused when its Floor contains
    /// or its Mode equals the given marker text.
    /// </summary>
    internal static bool Supports(MapCatalogView view) => view.Image != null && view.Width > 0 && view.Height > 0 && !view.Floor.Contains("来源楼层") && view.Mode != "待核对";
    /// <summary>
    /// True only for timestamps not in the future and at most 220 ms old: at = now − 100 ms passes,
    /// now − 300 ms or now + 10 ms fails.
    /// </summary>
    internal static bool Fresh(DateTimeOffset at, DateTimeOffset now) => at <= now && now - at <= TimeSpan.FromMilliseconds(220);
    /// <summary>
    /// Repeating the current status raises no StatusChanged event, so the 50 ms tick can report
    /// freely.
    /// </summary>
    private void Report(string message) { if (status == message) return; status = message; StatusChanged?.Invoke(message); }
    internal event Action<string>? StatusChanged;
    internal string? ActiveViewId { get; private set; }
    internal bool WaitingForGame { get; private set; }
    internal bool Running => capture != null;
    internal bool MarkersVisible => overlay.IsVisible;
    internal IReadOnlyList<MapCatalogPoint> SelectedPoints => points;

    internal bool Hidden
    {
        get => hidden;
        // Toggling hides current markers at once and, through the generation bump, discards any
        // result still being computed.
        set { if (hidden != value) { hidden = value; Invalidate(); } }
    }
    /// <summary>
    /// Opacity is clamped to [0.4, 1], so 0.1 becomes 0.4 and 1.5 becomes 1.
    /// </summary>
    internal void ConfigureOpacity(double opacity) => overlay.Opacity = Math.Clamp(opacity, .4, 1);
    internal void ConfigureAutomaticFloor(string? directory, MapCatalog catalog, MapCatalogView view, bool enabled)
    {
        // The scope is the full directory path, map id and mode; it is null when disabled or when
        // no view of the catalog is eligible for probing.
        string? nextScope = enabled && MinimapFloorProbe.Eligible(catalog, view).Length != 0
            ? Path.GetFullPath(directory!) + "|" + view.MapId + "|" + view.Mode
            : null;
        // An unchanged scope keeps the running probe and its accumulated votes.
        if (nextScope == floorScope) return;
        // Any old probe is retired before a new one is built, which also clears floorScope and the
        // votes.
        StopFloorProbe();
        if (nextScope == null) return;
        floorScope = nextScope;
        floorLifetime = new CancellationTokenSource();
        floorProbe = new MinimapFloorProbe(directory!, catalog, view);
    }
    private void StopFloorProbe()
    {
        floorLifetime?.Cancel(); floorLifetime?.Dispose(); floorLifetime = null; floorScope = null; floorVotes.Reset();
        var retired = floorProbe; floorProbe = null;
        if (retired == null) return;
        var pending = floorWork;
        // Floor work still running holds the probe, so disposal waits for that task to finish.
        if (pending != null && !pending.IsCompleted) _ = pending.ContinueWith(_ => retired.Dispose(), TaskScheduler.Default);
        else retired.Dispose();
    }

    private void Clear() { overlay.Clear(); lastPresented = default; }
    private void Invalidate()
    {
        // identity gets the new generation so frames from the same window still match after
        // invalidation, while older async results do not.
        generation++; identity = identity with { Generation = generation };
        resetPending = true; Clear();
        // Queued frames were captured before the invalidation and are dropped along with the floor
        // votes.
        capture?.Frames.Clear(); floorVotes.Reset();
    }

    internal async Task StartAsync(string directory, MapCatalogView view, IReadOnlyList<MapCatalogPoint> filtered, OpenCvSharp.Rect? referenceRegion = null)
    {
        // Stop(true) parks the previous tracker in the cache and keeps the floor probe, so a
        // restart on the same key skips preparation.
        Stop(true);
        if (disposed) { prepared.Clear(); return; }
        if (!isAuthorized()) { prepared.Clear(); Report("请先登录，再开启小地图物资点。"); return; }
        // The cache scope uses the same directory, map and mode string as the floor probe.
        prepared.SetScope(Path.GetFullPath(directory) + "|" + view.MapId + "|" + view.Mode);
        ActiveViewId = view.Id;
        UpdatePoints(filtered);
        RuntimeLog.Write(RuntimeLogEvent.MapSession, RuntimeLogLevel.Info, new Dictionary<string, object?>
        { ["stage"] = "minimap_start", ["view_id"] = view.Id, ["placed_points"] = points.Length });
        if (!Supports(view)) { prepared.Clear(); Report("当前图层缺少可靠底图或楼层信息，小地图点位已暂停。"); return; }
        lifetime = new CancellationTokenSource();
        var cancellation = lifetime.Token;
        Report("正在准备" + view.MapName + "小地图…");
        try
        {
            var key = PreparedMapKey.Create(directory, view, referenceRegion);
            // The key includes the reference region, so a different region never reuses a tracker;
            // a hit is counted instead of a preparation.
            var candidate = await prepared.TakeAsync(key);
            if (candidate != null) PreparationCacheHits++;
            else
            {
                PreparationCount++;
                // Decoding and tracker construction run off the UI thread, with cancellation
                // checked between the costly steps.
                candidate = await Task.Run(() =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    MapCatalog.LoadImage(directory, view);
                    cancellation.ThrowIfCancellationRequested();
                    using var image = Cv2.ImRead(MapCatalog.ResolveImagePath(directory, view.Image), ImreadModes.Color);
                    // ImRead returns an empty Mat instead of throwing when decoding fails, so this
                    // turns that case into an error.
                    if (image.Empty()) throw new InvalidDataException("地图图像无法解码。");
                    return new MinimapTracker(image, referenceRegion);
                });
            }
            // A Stop, restart or Dispose may have happened during the awaits; the new tracker is
            // then disposed rather than installed.
            if (cancellation.IsCancellationRequested || disposed) { candidate.Dispose(); return; }
            tracker = candidate;
            preparedKey = key;
            await WgcCaptureSession.RequestBorderlessCaptureAccessAsync(cancellation);
            cancellation.ThrowIfCancellationRequested();
            await WaitForGameAsync(cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Once cancelled, a newer start or stop owns the state, so this failure must not call
            // Stop on it.
            if (cancellation.IsCancellationRequested) return;
            Stop();
            Report("小地图无法启动：" + exception.Message);
        }
    }

    private async Task WaitForGameAsync(CancellationToken cancellation)
    {
        try
        {
            WaitingForGame = true;
            Report("小地图已开启，等待游戏窗口…");
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                if (disposed) return;
                // The task can survive a stop/start boundary; never let this
                // detached polling loop revive a session after logout.
                if (!isAuthorized()) { Stop(); Report("登录已失效，小地图点位已关闭。"); return; }
                var game = findTarget();
                // A window is taken only when its process name has the expected prefix and the
                // desktop session allows capturing it.
                if (game != null && game.ProcessName.StartsWith("DeltaForce", StringComparison.OrdinalIgnoreCase)
                    && InteractiveDesktopSession.GetStatusForWindow(game.Handle).CanCapture)
                {
                    var pending = processing;
                    // Waits for the previous frame task, ignoring its errors, so old tracker work
                    // never overlaps the new capture.
                    if (pending != null) try { await pending; } catch (Exception) { }
                    cancellation.ThrowIfCancellationRequested();
                    target = game.Handle;
                    capture = MapGameCapture.Acquire(target, MapCapturePurpose.Minimap);
                    // Tracker state from any earlier window is stale, so the next processed frame
                    // resets it.
                    resetPending = true;
                    WaitingForGame = false;
                    timer.Start();
                    Report("等待小地图可靠定位…");
                    return;
                }
                // Polls once a second until a window is found, the token is cancelled, the session
                // is disposed or authorization lapses.
                await Task.Delay(1000, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (cancellation.IsCancellationRequested) return;
            Stop();
            Report("小地图连接失败：" + exception.Message);
        }
    }

    internal void UpdatePoints(IReadOnlyList<MapCatalogPoint> filtered)
    {
        // Only placed points can be projected; the invalidation drops markers drawn from the
        // previous selection.
        points = filtered.Where(p => p.IsPlaced).ToArray();
        Invalidate();
        if (points.Length == 0) Report("当前筛选没有可定位点位，请在共用物资筛选中选择。");
    }

    /// <summary>
    /// An injected delegate overrides the Win32 check; with no target handle the window never
    /// counts as foreground.
    /// </summary>
    private bool Foreground => isForeground?.Invoke() ?? (target != IntPtr.Zero && GetForegroundWindow() == target);
    /// <summary>
    /// The capture's latest page must be under 220 ms old and publishable for the minimap purpose.
    /// </summary>
    private bool SceneCurrent => capture?.Page is { } page && Fresh(page.At, DateTimeOffset.UtcNow)
        && MapGameCapture.ShouldPublish(MapCapturePurpose.Minimap, page);

    private void Tick()
    {
        // Ticks before a tracker and capture exist, or after Stop, do nothing.
        if (capture is null || tracker is null) return;
        try
        {
            if (!isAuthorized()) { Stop(); Report("登录已失效，小地图点位已关闭。"); return; }
            if (capture.Statistics.TargetClosed)
            {
                // A closed target releases the capture and goes back to polling with the same
                // session token, without awaiting it here.
                Invalidate(); timer.Stop(); capture.Dispose(); capture = null; target = IntPtr.Zero;
                identity = default;
                if (lifetime != null) WaitForGameAsync(lifetime.Token);
                return;
            }
            var snapshot = WindowOverlayTargetReader.Read(target, new TargetId("minimap"));
            // Any of these conditions hides markers and discards in-flight work until they clear.
            if (hidden || !Foreground || !snapshot.CanPresent || !SceneCurrent)
            {
                Invalidate();
                Report(hidden ? "大小地图点位已隐藏，Ctrl+Alt+M 恢复。" : "等待小地图界面锚点，定位已暂停…");
                return;
            }
            // With no points but an active floor probe, frames are still processed so the probe
            // can keep voting.
            if (points.Length == 0 && floorProbe == null) { Invalidate(); Report("当前筛选没有可定位点位，请在共用物资筛选中选择。"); return; }
            // A move, resize, DPI change or capture geometry change invalidates and rebuilds
            // identity under the new generation.
            if (identity.Bounds != snapshot.PhysicalBounds || identity.Dpi != snapshot.Dpi || identity.GeometryRevision != capture.Geometry?.Revision)
            {
                Invalidate();
                identity = new BrineVel.App.MapTracking.MapCaptureIdentity(generation, snapshot.PhysicalBounds, snapshot.Dpi, capture.Geometry?.Revision ?? -1);
            }
            // Markers older than 220 ms are removed even when no new frame arrives to replace
            // them.
            if (lastPresented != default && !Fresh(lastPresented, DateTimeOffset.UtcNow)) Clear();
            // Only one tracker task runs at a time; frames arriving meanwhile are skipped in
            // favour of the latest.
            if ((processing is { IsCompleted: false }) || !capture.Frames.TryTakeLatest(out var frame) || frame is null) return;
            using (frame)
            {
                var next = new BrineVel.App.MapTracking.MapCaptureIdentity(generation, frame.TargetRect, frame.Dpi, frame.CaptureGeometryRevision);
                // Frames from an older generation or geometry, or more than 220 ms old, are
                // ignored.
                if (next != identity || !Fresh(frame.Timestamp, DateTimeOffset.UtcNow)) return;
                var crop = geometry.Crop(frame.Width, frame.Height);
                if (crop == null) { Invalidate(); Report("当前分辨率无法定位小地图区域。"); return; }
                // The floor probe works on the same crop, subject to its own throttle.
                ProbeFloor(frame, crop.Value, next);
                // Fields are copied into locals so the background task never reads state the UI
                // thread may change; resetPending is cleared so the reset happens once.
                var pixels = frame.Retain(); var engine = tracker; var selection = points; var reset = resetPending;
                resetPending = false; var width = frame.Width; var height = frame.Height; var at = frame.Timestamp;
                processing = Task.Run(() =>
                {
                    using var source = new CapturedFrameMat(pixels);
                    using var cropped = new Mat(source.Image, crop.Value);
                    using var resized = new Mat();
                    // The crop is scaled to a square Edge × Edge image.
                    Cv2.Resize(cropped, resized, new OpenCvSharp.Size(MinimapTracker.Edge, MinimapTracker.Edge), 0, 0, InterpolationFlags.Linear);
                    if (reset) engine.Reset();
                    Interlocked.Increment(ref trackerRuns);
                    // Timestamp passed in seconds: 1 500 ms becomes 1.5.
                    var result = engine.Process(resized, at.ToUnixTimeMilliseconds() / 1000.0);
                    return (result, Projection.Project(selection, result.Pose));
                }).ContinueWith(task => dispatcher.InvokeAsync(() =>
                {
                    // A generation change means an invalidation happened during processing, so the
                    // result is stale.
                    if (disposed || capture is null || next.Generation != generation) return;
                    if (!isAuthorized()) { Stop(); return; }
                    var current = WindowOverlayTargetReader.Read(target, new TargetId("minimap"));
                    // Conditions are checked again because the window, visibility or geometry may
                    // have changed while the tracker ran.
                    if (hidden || !Foreground || !SceneCurrent || !current.CanPresent || !Fresh(at, DateTimeOffset.UtcNow)
                        || next != new BrineVel.App.MapTracking.MapCaptureIdentity(generation, current.PhysicalBounds, current.Dpi, capture.Geometry?.Revision ?? -1))
                    {
                        Invalidate(); return;
                    }
                    // A faulted or cancelled tracker task hides the markers instead of presenting
                    // a partial result.
                    if (task.Status != TaskStatus.RanToCompletion) { Invalidate(); Report("小地图识别失败，点位已隐藏。"); return; }
                    // While votes point to a different floor, markers stay hidden until the switch
                    // is confirmed or rejected.
                    if (floorProbe != null && floorVotes.PendingDifferentFloor(ActiveViewId, DateTimeOffset.UtcNow))
                    {
                        Clear(); Report("发现其他楼层特征，正在确认切层…");
                        return;
                    }
                    // Tracking is logged at most once every 2 s.
                    if (DateTimeOffset.UtcNow - lastLog > TimeSpan.FromSeconds(2))
                    {
                        lastLog = DateTimeOffset.UtcNow;
                        RuntimeLog.Write(RuntimeLogEvent.MapSession, RuntimeLogLevel.Info, new Dictionary<string, object?>
                        {
                            ["stage"] = "minimap_tracking",
                            ["view_id"] = ActiveViewId,
                            ["state"] = task.Result.result.State,
                            ["markers"] = task.Result.Item2.Length,
                            ["placed_points"] = points.Length,
                            ["automatic_floor_enabled"] = floorProbe != null,
                            ["floor_confirmed"] = floorVotes.Confirmed(ActiveViewId, DateTimeOffset.UtcNow),
                            ["floor_probe_runs"] = FloorProbeRuns,
                            ["processing_ms"] = task.Result.result.Milliseconds,
                            ["capture_age_ms"] = (lastLog - at).TotalMilliseconds
                        });
                    }
                    // No pose means no reliable alignment, so markers are cleared rather than
                    // drawn in the wrong place.
                    if (task.Result.result.Pose == null)
                    {
                        Clear();
                        Report("等待小地图可靠定位，点位已隐藏。");
                        return;
                    }
                    overlay.Present(next.Bounds, width, height, crop.Value, task.Result.Item2);
                    lastPresented = at;
                    // With automatic floor enabled but unconfirmed, the status says the selected
                    // floor is being used.
                    string floor = floorProbe != null && !floorVotes.Confirmed(ActiveViewId, DateTimeOffset.UtcNow)
                        ? "按所选楼层定位（楼层未自动确认）" : "小地图已对齐";
                    Report(task.Result.Item2.Length == 0 ? floor + "，附近无符合当前筛选的点位。" : $"{floor} · {task.Result.Item2.Length} 组标记");
                }).Task).Unwrap();
            }
        }
        catch (Exception exception) { Stop(); Report("小地图已停止：" + exception.Message); }
    }

    private void ProbeFloor(CapturedFrame frame, OpenCvSharp.Rect crop, BrineVel.App.MapTracking.MapCaptureIdentity next)
    {
        // Throttled: only with an active probe, one task at a time, and at least 900 ms between
        // starts.
        if (floorProbe == null || floorLifetime == null || floorWork is { IsCompleted: false } || DateTimeOffset.UtcNow < nextFloorProbe) return;
        nextFloorProbe = DateTimeOffset.UtcNow.AddMilliseconds(900);
        // The active view id is fixed when the probe starts, and the comparison runs against it.
        var retained = frame.Retain(); var probe = floorProbe; var cancellation = floorLifetime.Token; string id = ActiveViewId!;
        var at = frame.Timestamp; FloorProbeRuns++;
        floorWork = Task.Run(() =>
        {
            using var source = new CapturedFrameMat(retained);
            using var cropped = new Mat(source.Image, crop);
            using var resized = new Mat();
            Cv2.Resize(cropped, resized, new OpenCvSharp.Size(MinimapTracker.Edge, MinimapTracker.Edge), 0, 0, InterpolationFlags.Linear);
            return probe.Compare(resized, id, cancellation);
        }).ContinueWith(task => dispatcher.InvokeAsync(() =>
        {
            // The result is dropped if the probe was replaced or stopped, or the generation moved,
            // while it ran.
            if (disposed || cancellation.IsCancellationRequested || next.Generation != generation || floorProbe != probe) return;
            if (!isAuthorized()) { Stop(); return; }
            var current = WindowOverlayTargetReader.Read(target, new TargetId("minimap"));
            // Probe results older than 650 ms, or from changed geometry, reset the votes instead
            // of counting.
            if (hidden || !Foreground || !SceneCurrent || !current.CanPresent || DateTimeOffset.UtcNow - at > TimeSpan.FromMilliseconds(650)
                || next != new BrineVel.App.MapTracking.MapCaptureIdentity(generation, current.PhysicalBounds, current.Dpi, capture?.Geometry?.Revision ?? -1))
            { floorVotes.Reset(); return; }
            if (task.Status != TaskStatus.RanToCompletion || !task.Result.Ready) { floorVotes.Reset(); return; }
            // Observe returns a view id only once the votes confirm one, and null while still
            // undecided.
            var confirmed = floorVotes.Observe(task.Result.ViewId, at);
            if (confirmed == null)
            {
                // A pending different floor hides markers even before confirmation.
                if (floorVotes.PendingDifferentFloor(ActiveViewId, DateTimeOffset.UtcNow)) Clear();
                return;
            }
            // Confirming the current view needs no action; only a change raises the event.
            if (confirmed != ActiveViewId)
            {
                // Hide old-floor points immediately, then move the ordinary map
                // tab through AutomaticViewSelected.
                Clear(); Report("小地图已确认楼层，正在同步大小地图…");
                AutomaticViewSelected?.Invoke(confirmed);
            }
        }).Task).Unwrap();
    }

    internal void Stop(bool preservePrepared = false)
    {
        // Invalidate comes first so results still in flight see a new generation and are
        // discarded.
        Invalidate(); timer.Stop(); lifetime?.Cancel(); lifetime?.Dispose(); lifetime = null;
        WaitingForGame = false; capture?.Dispose(); capture = null; target = IntPtr.Zero; identity = default; ActiveViewId = null; var retired = tracker; tracker = null;
        var retiredKey = preparedKey; preparedKey = null;
        if (retired != null)
        {
            // On restart the tracker goes to the cache with the pending processing task and a
            // reset delegate, so StartAsync can take it back under the same key.
            if (preservePrepared && retiredKey != null) prepared.Store(retiredKey, retired, processing, t => { t.Reset(); return Task.CompletedTask; }, true);
            else if (processing is { IsCompleted: false } pending) _ = pending.ContinueWith(_ => retired.Dispose(), TaskScheduler.Default);
            else retired.Dispose();
        }
        // A full stop drops the cache and the floor probe; a restart keeps both for reuse.
        if (!preservePrepared) prepared.Clear();
        if (!preservePrepared) StopFloorProbe();
        Report("小地图点位已关闭");
    }
    public void Dispose()
    {
        // Repeated calls do nothing once disposed.
        if (disposed) return;
        // disposed is set after Stop so Stop runs its normal path first.
        Stop(); disposed = true; overlay.Close();
    }
}
