/*
 * Keeps one capture session per window handle, shared through leases that Acquire hands out and
 * Release drops; the last release removes the registry entry and disposes the session. The
 * constructor starts a graphics capture session whose published frames wake a background loop.
 * That loop classifies each frame's game page and may also look for the minimap HUD or floor
 * labels. Then, under the instance gate, it stores the observation and publishes a retained frame
 * to each lease whose purpose accepts the page. Detector state resets whenever the capture
 * geometry revision changes, and locks are always taken RegistryGate first, then the instance
 * gate.
 */
using System.Diagnostics;
using BrineVel.App.Minimap;
using BrineVel.Core;
using BrineVel.Inference.Pipeline;
using BrineVel.Platform.Windows;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>One game-window capture backend shared by every map view.</summary>
internal sealed class MapGameCapture : IDisposable
{
    private static readonly object RegistryGate = new();
    /// <summary>
    /// Maps a window handle to its live session; every access holds RegistryGate.
    /// </summary>
    private static readonly Dictionary<nint, MapGameCapture> Registry = [];
    /// <summary>
    /// Created lazily, only once a minimap lease needs it on a non-map frame.
    /// </summary>
    private MinimapHudDetector? minimapHud;
    private MapFloorHint? floorHint;
    /// <summary>
    /// Both are worker-only. floorProbeAt throttles label probes, and floorHintAt copies the
    /// detector's evidence time.
    /// </summary>
    private DateTimeOffset floorHintAt, floorProbeAt;
    /// <summary>
    /// Reuses the registered session unless it is disposed or its target window has closed, in
    /// which case a new session replaces the entry.
    /// </summary>
    internal static MapCaptureLease Acquire(nint hwnd, MapCapturePurpose purpose = MapCapturePurpose.LargeMap)
    {
        lock (RegistryGate)
        {
            if (!Registry.TryGetValue(hwnd, out var value) || value.disposed || value.capture.Statistics.TargetClosed)
            {
                value = new(hwnd);
                Registry[hwnd] = value;
            }
            var lease = new MapCaptureLease(value, value.capture.Statistics, purpose);
            lock (value.gate) value.leases.Add(lease);   // RegistryGate -> capture gate, never the reverse.
            return lease;
        }
    }
    /// <summary>
    /// Guards leases, the disposed flag and writes to latest against the worker, Release and the
    /// fallback callback.
    /// </summary>
    private readonly object gate = new();
    private readonly List<MapCaptureLease> leases = [];
    private readonly LatestFrameExchange input = new();
    /// <summary>
    /// Capped at 1, so several frames published before the worker wakes collapse into a single
    /// wake.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0, 1);
    private readonly CancellationTokenSource stopping = new();
    private readonly GamePageDetector detector = new(false);
    private readonly MapFloorHintDetector floorDetector = new();
    private readonly D3D11CaptureDevice device;
    private readonly GraphicsCaptureItemHandle item;
    private readonly WgcCaptureSession capture;
    private readonly Task worker;
    private readonly nint target;
    private GamePageObservation? latest;
    private bool disposed;
    private DateTimeOffset lastPageLog;

    /// <summary>
    /// The nested try blocks undo construction in reverse; the outer catch also disposes
    /// field-initialized objects that would otherwise leak.
    /// </summary>
    private MapGameCapture(nint hwnd)
    {
        target = hwnd;
        device = D3D11CaptureDevice.Create();
        try
        {
            item = GraphicsCaptureItemFactory.CreateForWindow(hwnd);
            try
            {
                capture = new WgcCaptureSession(device, item, input, hwnd, preferBorderlessDesktop: true)
                {
                    MinimumFrameInterval = TimeSpan.FromMilliseconds(150)
                };
                // When the capture falls back, the stored observation and any queued lease frames
                // are discarded.
                CaptureFallbackNotice.Attach(capture, () =>
                {
                    lock (gate) { Volatile.Write(ref latest, null); foreach (var lease in leases) lease.Frames.Clear(); }
                });
                try
                {
                    // The handler is subscribed before Start so the first frame cannot be missed.
                    input.FramePublished += Wake;
                    capture.Start();
                    worker = Task.Run(RunAsync);
                }
                catch { input.FramePublished -= Wake; capture.Dispose(); throw; }
            }
            catch { item.Dispose(); throw; }
        }
        catch { device.Dispose(); detector.Dispose(); floorDetector.Dispose(); input.Dispose(); signal.Dispose(); stopping.Dispose(); throw; }
    }

    private void Wake()
    {
        // A full semaphore means a wake is already pending; a disposed one means shutdown is
        // underway.
        try { signal.Release(); } catch (Exception exception) when (exception is SemaphoreFullException or ObjectDisposedException) { }
    }

    private async Task RunAsync()
    {
        // -1 never matches a real revision, so the first frame always resets detector state.
        long processedRevision = -1;
        try
        {
            while (true)
            {
                await signal.WaitAsync(stopping.Token).ConfigureAwait(false);
                if (!input.TryTakeLatest(out var frame) || frame is null) continue;
                using (frame)
                {
                    if (frame.CaptureGeometryRevision != capture.Geometry?.Revision) continue;   // resize/minimize race
                    // A new geometry invalidates page, floor and throttle state derived from older
                    // frames.
                    if (processedRevision != frame.CaptureGeometryRevision)
                    {
                        detector.Reset();
                        floorDetector.Reset();
                        floorHint = null;
                        floorProbeAt = floorHintAt = default;
                        processedRevision = frame.CaptureGeometryRevision;
                    }
                    var detection = Stopwatch.StartNew();
                    GamePageObservation page;
                    try { page = detector.Detect(frame); }
                    catch { detector.Reset(); page = new(GamePage.Unknown, frame.Timestamp, frame.FrameId); }
                    bool wantsFloorHints, wantsMinimap;
                    // Lease flags are read under the gate because leases are added and removed on
                    // other threads.
                    lock (gate) { wantsFloorHints = leases.Any(lease => lease.DetectFloorHints); wantsMinimap = leases.Any(lease => lease.Purpose == MapCapturePurpose.Minimap); }
                    // This uses the same page conditions that ShouldPublish requires for minimap
                    // leases.
                    if (wantsMinimap && page.Page == GamePage.Unknown && !page.MapAnchorMatched)
                    {
                        minimapHud ??= new();
                        using var borrowed = new CapturedFrameMat(frame.Retain());
                        page = page with { MinimapAnchor = minimapHud.Detect(borrowed.Image) };
                    }
                    // Large-map labels are probed at most four times per second; missing/partial
                    // glyphs hold the newest complete state.
                    if (page.Page == GamePage.Map && wantsFloorHints)
                    {
                        // Probes run at most every 250 ms. Frames at 0, 80, 160, 240 and 320 ms
                        // probe at 0 and 320, and the default probe time makes the first frame
                        // probe at once.
                        if (page.MapAnchorMatched && frame.Timestamp - floorProbeAt >= TimeSpan.FromMilliseconds(250))
                        {
                            using var borrowed = new CapturedFrameMat(frame.Retain());
                            using var gray = MapTracking.MapMotion.Gray(borrowed.Image);
                            // A failed probe clears both the hint and the gate's history.
                            try { floorHint = floorDetector.Detect(gray, frame.Timestamp); } catch { floorHint = null; floorDetector.Reset(); }
                            floorProbeAt = frame.Timestamp;
                            floorHintAt = floorDetector.EvidenceAt;
                        }
                        // Between probes, the last hint is reattached to each map frame.
                        page = page with { FloorHint = floorHint, FloorHintAt = floorHintAt };
                    }
                    else { floorDetector.Reset(); floorHint = null; floorProbeAt = floorHintAt = default; }
                    // Logs on any change of page, map anchor or minimap anchor, and otherwise at
                    // most every five seconds.
                    if (Latest?.Page != page.Page || Latest?.MapAnchorMatched != page.MapAnchorMatched ||
                        Latest?.MinimapAnchor != page.MinimapAnchor || DateTimeOffset.UtcNow - lastPageLog > TimeSpan.FromSeconds(5))
                    {
                        lastPageLog = DateTimeOffset.UtcNow;
                        RuntimeLog.Write(RuntimeLogEvent.CapturePageDetection, RuntimeLogLevel.Info,
                            new Dictionary<string, object?>
                            {
                                ["page"] = page.Page, ["capture_width"] = frame.Width, ["capture_height"] = frame.Height,
                                ["map_anchor_matched"] = page.MapAnchorMatched, ["minimap_anchor"] = page.MinimapAnchor,
                                ["capture_gap_ms"] = Latest is { } previous ? (frame.Timestamp - previous.At).TotalMilliseconds : 0,
                                ["floor_hint_holding"] = floorHint?.TemporarilyMissing ?? false,
                                ["detection_ms"] = detection.Elapsed.TotalMilliseconds, ["capture_age_ms"] = (lastPageLog - frame.Timestamp).TotalMilliseconds
                            });
                    }
                    // The shared clock begins on first detection and is retained across all
                    // complete snapshots of one stable page.
                    if (Latest is { } last && last.Page == page.Page) page = page with { EnteredAt = last.EnteredAt };
                    lock (gate)
                    {
                        // After disposal, the frame is dropped and the next wait observes
                        // cancellation.
                        if (disposed) continue;
                        // Clear frames queued for an old geometry under the gate. Consumers repeat the
                        // same revision test.
                        if (frame.CaptureGeometryRevision != capture.Geometry?.Revision)
                        {
                            Volatile.Write(ref latest, null);
                            foreach (var lease in leases) lease.Frames.Clear();
                            continue;
                        }
                        Volatile.Write(ref latest, page);
                        // The large-map page and a visible Minimap HUD stay responsive; other pages are throttled.
                        capture.MinimumFrameInterval = TimeSpan.FromMilliseconds(page.Page == GamePage.Map || page.MinimapAnchor != MinimapHudAnchor.None ? 80 : 150);
                        foreach (var lease in leases)
                            if (ShouldPublish(lease.Purpose, page)) lease.Frames.Publish(frame.Retain()); else lease.Frames.Clear();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    /// <summary>
    /// A lock-free read of the newest observation; it is null after a geometry change or fallback.
    /// </summary>
    internal GamePageObservation? Latest => Volatile.Read(ref latest);

    /// <summary>
    /// Minimap leases need an unknown page with no map anchor but a visible HUD. All other purposes
    /// need the anchored map page and no held floor hint; a null hint still passes.
    /// </summary>
    internal static bool ShouldPublish(MapCapturePurpose purpose, GamePageObservation page) => purpose switch
    {
        // Minimap consumers do not need a large-map content anchor.
        MapCapturePurpose.Minimap => page.Page == GamePage.Unknown && !page.MapAnchorMatched && page.MinimapAnchor != MinimapHudAnchor.None,
        // A missing/partial floor label is an unknown temporary overlay state, not permission
        // to publish a large-map highlight.
        _ => page.Page == GamePage.Map && page.MapAnchorMatched && page.FloorHint?.TemporarilyMissing != true
    };
    internal CaptureGeometrySnapshot? Geometry => capture.Geometry;
    internal WgcCaptureStatistics Statistics => capture.Statistics;

    /// <summary>
    /// Disposes the session when its last lease leaves, all while holding RegistryGate.
    /// </summary>
    internal void Release(MapCaptureLease lease)
    {
        lock (RegistryGate)
        {
            bool empty;
            lock (gate) { leases.Remove(lease); empty = leases.Count == 0; }   // never await in a registry critical section
            if (!empty) return;
            // The entry is removed only if it still points here, because Acquire may have replaced
            // it with a newer session.
            if (Registry.TryGetValue(target, out var current) && ReferenceEquals(current, this)) Registry.Remove(target);
            Dispose();
        }
    }

    /// <summary>
    /// Setting disposed under the gate makes Dispose idempotent and stops the worker from
    /// publishing again.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        stopping.Cancel();
        input.FramePublished -= Wake;
        capture.Dispose();
        item.Dispose();
        device.Dispose();
        input.Dispose();
        // Detectors and synchronization objects are disposed only after the worker task ends,
        // since the loop may still be using them.
        worker.ContinueWith(_ => { detector.Dispose(); floorDetector.Dispose(); minimapHud?.Dispose(); signal.Dispose(); stopping.Dispose(); }, TaskScheduler.Default);
    }
}
