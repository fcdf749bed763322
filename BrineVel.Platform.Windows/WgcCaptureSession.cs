/*
 * Turns frames from a Windows Graphics Capture item, or from a shared desktop capture lease when
 * one is held, into CPU-owned BGRA frames and publishes them to an optional LatestFrameExchange.
 * OnFrameArrived takes each pool frame, updates the geometry snapshot and counters, asks the
 * readback cadence whether to copy, and then CopyCpuFrame copies the texture into a staging
 * texture, maps it and copies the rows into a pooled buffer. Waiters block on TaskCompletionSource
 * targets that complete when the received or copied counter reaches the requested count, or when
 * the item closes. Lifecycle calls hold _lifecycleSync before _sync, and StopCore waits for the
 * running handler to clear _frameHandlerActive before releasing the staging texture it uses.
 */
using System.Diagnostics;
using BrineVel.Core;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using WgcFrame = Windows.Graphics.Capture.Direct3D11CaptureFrame;
using WgcFramePool = Windows.Graphics.Capture.Direct3D11CaptureFramePool;
using WgcSession = Windows.Graphics.Capture.GraphicsCaptureSession;
using WgcItem = Windows.Graphics.Capture.GraphicsCaptureItem;
using WindowsDxFormat = Windows.Graphics.DirectX.DirectXPixelFormat;

namespace BrineVel.Platform.Windows;

/// <summary>
/// Pool 2; a CopyResource into an own CPU-readable staging texture is the Map path.
/// </summary>
public sealed partial class WgcCaptureSession : IDisposable
{
    public static Task RequestBorderlessCaptureAccessAsync(CancellationToken cancellationToken = default)
        => WgcBorderlessCapture.RequestAccessAsync(cancellationToken);

    /// <summary>
    /// Buffer count passed to Recreate when the pool is rebuilt for a new content size.
    /// </summary>
    private const int BufferCount = 2;
    /// <summary>
    /// Ring size for the timing samples; once 4096 copies are recorded the oldest slot is
    /// overwritten, so percentiles describe only the most recent 4096.
    /// </summary>
    private const int CopyTimingCapacity = 4096;
    /// <summary>
    /// Serializes Stop, Dispose and desktop fallback; when both locks are needed it is always taken
    /// before _sync.
    /// </summary>
    private readonly object _lifecycleSync = new();
    /// <summary>
    /// Guards _isRunning, the pool, session and desktop lease, the staging texture and the swapping
    /// of the completion sources.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Guards both timing rings, their shared cursor and count, and the last GPU submit and map
    /// times.
    /// </summary>
    private readonly object _copyTimingSync = new();
    /// <summary>
    /// Both rings share _copyTimingNext, so one index holds the copy and readback times of the same
    /// frame.
    /// </summary>
    private readonly double[] _copyTimings = new double[CopyTimingCapacity];
    private readonly double[] _readbackTimings = new double[CopyTimingCapacity];
    private readonly Stopwatch _stopwatch = new();
    private TaskCompletionSource<bool> _frameTarget = NewCompletionSource();
    private TaskCompletionSource<bool> _copyTarget = NewCompletionSource();
    /// <summary>
    /// Decides per frame whether a readback happens, given MinimumFrameInterval and the current
    /// geometry revision.
    /// </summary>
    private readonly CaptureReadbackCadence _readbackCadence = new(null);
    /// <summary>
    /// Supplies the buffers CopyMappedRows fills; it is cleared on every stop and disposed only by
    /// Dispose.
    /// </summary>
    private readonly FrameBufferPool _frameBuffers = new(3);
    /// <summary>
    /// Replaced as a whole and published with Volatile, so readers see either the old snapshot or
    /// the new one.
    /// </summary>
    private CaptureGeometrySnapshot _geometry;

    public CaptureGeometrySnapshot? Geometry => Volatile.Read(ref _geometry);

    public event Action? FallingBackToWgc;

    public bool UsesDesktopDuplication => _desktop is not null;

    public string? DesktopFallbackReason { get; private set; }

    /// <summary>
    /// Kept as ticks so the 64-bit value can be read and written atomically through Interlocked.
    /// </summary>
    private long _minimumFrameIntervalTicks;
    private long _throttledFrames;

    public TimeSpan MinimumFrameInterval
    {
        get => TimeSpan.FromTicks(Interlocked.Read(ref _minimumFrameIntervalTicks));
        set
        {
            // Accepts 0 to 1 second inclusive; anything outside throws and leaves the previous
            // interval unchanged.
            if (value < TimeSpan.Zero || value > TimeSpan.FromSeconds(1))
                throw new ArgumentOutOfRangeException(nameof(value));
            Interlocked.Exchange(ref _minimumFrameIntervalTicks, value.Ticks);
        }
    }
    /// <summary>
    /// Never reassigned, so once the item has closed every later wait sees this task already
    /// completed.
    /// </summary>
    private TaskCompletionSource<bool> _targetClosed = NewCompletionSource();
    private long _stagingAllocations;

    private readonly D3D11CaptureDevice _device;
    private readonly GraphicsCaptureItemHandle _itemHandle;
    private readonly Func<WgcFramePool, WgcItem, WgcSession> _createSession;
    private readonly Action<WgcSession> _startCapture;
    private readonly LatestFrameExchange? _latestFrames;
    private readonly IntPtr _targetWindow;
    private double _lastGpuSubmitMilliseconds;
    private double _lastGpuMapMilliseconds;
    private int _copyTimingCount;
    private int _copyTimingNext;
    private WgcFramePool? _framePool;
    private WgcSession? _session;
    private global::Windows.Graphics.SizeInt32 _poolSize;
    private long _requiredFrames;
    private long _requiredCopiedFrames;
    private long _receivedFrames;
    private long _droppedFrames;
    private long _copiedFrames;
    private long _startCaptureSuccesses;
    private long _frameArrivedEntries;
    private long _tryGetNextFrameNulls;
    private long _callbackExceptions;
    private Exception? _lastCallbackException;
    private long _targetClosedCount;
    private int _framePoolRebuilds;
    private int _frameHandlerActive;
    private ID3D11Texture2D? _stagingTexture;
    private Texture2DDescription _stagingDescription;
    private int _width;
    private int _height;
    private long _firstFrameUtcTicks;
    private bool _stagingCopyVerified;
    private bool _isRunning;
    private bool _disposed;
    private SharedDesktopCapture.Lease? _desktop;
    private bool _preferDesktop;
    private bool _desktopFailed;
    private bool _fallbackNotified;

    public WgcCaptureSession(D3D11CaptureDevice device, GraphicsCaptureItemHandle itemHandle) : this(
        device,
        itemHandle,
        static (framePool, item) => framePool.CreateCaptureSession(item),
        static session => session.StartCapture())
    {
    }

    public WgcCaptureSession(
        D3D11CaptureDevice device,
        GraphicsCaptureItemHandle itemHandle,
        LatestFrameExchange latestFrames,
        IntPtr targetWindow = default,
        bool preferBorderlessDesktop = false)
        : this(device, itemHandle, static (framePool, item) => framePool.CreateCaptureSession(item), static session => session.StartCapture(), latestFrames, targetWindow)
    {
        // Desktop capture is preferred only when requested and the OS build number is below 20348;
        // only then are the app's own windows registered.
        _preferDesktop = preferBorderlessDesktop
            && Environment.OSVersion.Version.Build < 20348;
        if (_preferDesktop) DesktopCaptureSafety.RegisterOwnWindows();
    }

    /// <summary>
    /// Takes the session factory and start action as delegates, so the public constructors pass the
    /// real WinRT calls. The item size must be positive in both dimensions, and the Closed
    /// subscription made here is removed only in Dispose.
    /// </summary>
    internal WgcCaptureSession(
        D3D11CaptureDevice device,
        GraphicsCaptureItemHandle itemHandle,
        Func<WgcFramePool, WgcItem, WgcSession> createSession,
        Action<WgcSession> startCapture,
        LatestFrameExchange? latestFrames = null,
        IntPtr targetWindow = default)
    {
        _device = device;
        _itemHandle = itemHandle;
        _createSession = createSession;
        _startCapture = startCapture;
        _latestFrames = latestFrames;
        _targetWindow = targetWindow;
        // Starting pool size; later frames whose content size differs trigger a Recreate.
        _poolSize = itemHandle.Item.Size;
        if (_poolSize.Width <= 0 || _poolSize.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(itemHandle), "Capture target size must be positive.");
        itemHandle.Item.Closed += OnItemClosed;
    }

    internal bool HasCaptureResources => _session is not null || _framePool is not null;
    internal bool IsRunning => _isRunning;

    /// <summary>Waits for at least frameCount arrived frames (not copies); async, no polling.</summary>
    public async Task<WgcCaptureStatistics> WaitForFramesAsync(
        long frameCount,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        // The threshold is stored before the source is swapped, so a handler incrementing the
        // counter afterwards compares against the new count.
        Interlocked.Exchange(ref _requiredFrames, frameCount);
        lock (_sync)
        {
            // Only a successfully completed source is replaced; a faulted or canceled one stays,
            // so a later wait ends at once with that fault or cancellation.
            if (_frameTarget.Task.IsCompletedSuccessfully) _frameTarget = NewCompletionSource();
        }
        // Re-checks after the swap to cover frames counted before the new source existed.
        if (Interlocked.Read(ref _receivedFrames) >= frameCount)
            return Statistics;

        var frameTarget = _frameTarget;
        var targetClosed = _targetClosed;
        // The infinite Delay on the linked token ends when the timeout fires or the caller
        // cancels, and either case is reported as TimeoutException.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var finished = await Task.WhenAny(
                frameTarget.Task,
                targetClosed.Task,
                Task.Delay(Timeout.InfiniteTimeSpan, timeoutSource.Token))
            .ConfigureAwait(false);
        if (finished == targetClosed.Task)
            throw new InvalidOperationException("Capture target closed before the requested frame count was reached.");
        if (finished != frameTarget.Task)
            throw new TimeoutException($"Timed out after receiving {Interlocked.Read(ref _receivedFrames)} of {frameCount} frames.");
        // Awaiting again rethrows a fault or cancellation stored in the target.
        await frameTarget.Task.ConfigureAwait(false);
        return Statistics;
    }

    /// <summary>
    /// Same protocol as WaitForFramesAsync, but counts frames that were actually copied to CPU
    /// memory, so throttled frames do not count.
    /// </summary>
    public async Task<WgcCaptureStatistics> WaitForCopiedFramesAsync(
        long frameCount,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        Interlocked.Exchange(ref _requiredCopiedFrames, frameCount);
        lock (_sync)
        {
            if (_copyTarget.Task.IsCompletedSuccessfully) _copyTarget = NewCompletionSource();
        }
        if (Interlocked.Read(ref _copiedFrames) >= frameCount)
            return Statistics;
        var copyTarget = _copyTarget;
        var targetClosed = _targetClosed;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var finished = await Task.WhenAny(
                copyTarget.Task,
                targetClosed.Task,
                Task.Delay(Timeout.InfiniteTimeSpan, timeoutSource.Token))
            .ConfigureAwait(false);
        if (finished == targetClosed.Task)
            throw new InvalidOperationException("Capture target closed before the requested copied-frame count was reached.");
        if (finished != copyTarget.Task)
            throw new TimeoutException($"Timed out after copying {Interlocked.Read(ref _copiedFrames)} of {frameCount} frames.");
        await copyTarget.Task.ConfigureAwait(false);
        return Statistics;
    }

    /// <summary>
    /// Caller cancellation comes out as OperationCanceledException, and only the timeout is turned
    /// into TimeoutException.
    /// </summary>
    public async Task WaitForTargetClosedAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(timeout);
        try { await _targetClosed.Task.WaitAsync(source.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("Timed out waiting for the capture target to close."); }
    }

    /// <summary>
    /// Each value is read on its own rather than under one lock, so counters in one snapshot may
    /// come from slightly different moments.
    /// </summary>
    public WgcCaptureStatistics Statistics
    {
        get
        {
            var (copyP50, copyP95) = GetCopyPercentiles();
            var (readbackP50, readbackP95) = GetCopyPercentiles(readback: true);
            long firstFrame = Interlocked.Read(ref _firstFrameUtcTicks);
            double submit, map;
            // The submit and map times are written together under this lock, so the pair always
            // belongs to the same frame.
            lock (_copyTimingSync) { submit = _lastGpuSubmitMilliseconds; map = _lastGpuMapMilliseconds; }
            return new(
                firstFrame == 0 ? null : new DateTimeOffset(firstFrame, TimeSpan.Zero),
                Volatile.Read(ref _width),
                Volatile.Read(ref _height),
                Interlocked.Read(ref _receivedFrames),
                Interlocked.Read(ref _droppedFrames),
                Volatile.Read(ref _framePoolRebuilds),
                Volatile.Read(ref _stagingCopyVerified),
                _targetClosed.Task.IsCompleted,
                _stopwatch.Elapsed,
                Interlocked.Read(ref _copiedFrames),
                copyP50,
                copyP95,
                Interlocked.Read(ref _startCaptureSuccesses),
                Interlocked.Read(ref _frameArrivedEntries),
                Interlocked.Read(ref _tryGetNextFrameNulls),
                Interlocked.Read(ref _callbackExceptions),
                Volatile.Read(ref _lastCallbackException),
                Interlocked.Read(ref _targetClosedCount),
                _device.D3DDevice.DeviceRemovedReason.Code)
            {
                LastGpuSubmitMilliseconds = submit,
                LastGpuMapMilliseconds = map,
                GpuReadbackP50Milliseconds = readbackP50,
                GpuReadbackP95Milliseconds = readbackP95,
                ThrottledFrames = Interlocked.Read(ref _throttledFrames),
                StagingAllocations = Interlocked.Read(ref _stagingAllocations),
                FrameBuffers = _frameBuffers.Statistics,
            };
        }
    }

    public void Stop()
    {
        lock (_lifecycleSync) StopCore();
    }

    /// <summary>
    /// Moves the running state and resources out under _sync, then releases them outside the lock;
    /// a second call returns early because _isRunning is already false.
    /// </summary>
    private void StopCore()
    {
        SharedDesktopCapture.Lease? desktop;
        WgcFramePool? pendingFramePool;
        WgcSession? session;
        Exception? cleanupException = null;
        lock (_sync)
        {
            if (!_isRunning) return;
            _isRunning = false;
            desktop = _desktop;
            _desktop = null;
            pendingFramePool = _framePool;
            session = _session;
            _framePool = null;
            _session = null;
        }

        desktop?.Dispose();
        if (pendingFramePool is not null)
        {
            // Unsubscribing first stops new callbacks from this pool before the drain wait below.
            try { pendingFramePool.FrameArrived -= OnFrameArrived; }
            catch (Exception exception)
            {
                cleanupException = new InvalidOperationException("FrameArrived unsubscribe failed during capture stop.", exception);
            }
        }

        // Once _isRunning is false no new handler can set the flag, so this waits at most 2
        // seconds for a handler that is already running.
        bool drained = SpinWait.SpinUntil(() => Volatile.Read(ref _frameHandlerActive) == 0, TimeSpan.FromSeconds(2));
        // The staging texture is released only if the handler has finished; otherwise the
        // handler's own finally releases it when it sees the session stopped.
        if (drained)
        {
            lock (_sync)
                TryStopCleanup(ReleaseStagingTexture, "Staging texture release", ref cleanupException);
        }
        if (session is not null) TryStopCleanup(session.Dispose, "GraphicsCaptureSession.Dispose", ref cleanupException);
        if (pendingFramePool is not null) TryStopCleanup(pendingFramePool.Dispose, "Direct3D11CaptureFramePool.Dispose", ref cleanupException);
        if (_latestFrames is not null)
            TryStopCleanup(_latestFrames.Clear, "LatestFrameExchange.Clear", ref cleanupException);
        _frameBuffers.Clear();
        _stopwatch.Stop();
        // Any pending frame or copy waiter ends with cancellation.
        _frameTarget.TrySetCanceled();
        _copyTarget.TrySetCanceled();
        // A drain timeout becomes the thrown exception if nothing else failed; otherwise it is
        // attached to the first failure's Data.
        if (!drained)
        {
            var timeout = new TimeoutException(
                "FrameArrived handler did not finish during capture stop; session resources were released defensively.");
            if (cleanupException is null)
                cleanupException = timeout;
            else
                cleanupException.Data["WIN-002C cleanup failure: FrameArrived drain"] = timeout;
        }
        if (cleanupException is not null) throw cleanupException;
    }

    /// <summary>
    /// Handles a frame delivered while the desktop lease is active; the whole body runs under
    /// _sync, so the plain increments cannot race with each other. The frame size is taken from the
    /// target's physical bounds, and the copy and readback times are supplied by the caller instead
    /// of being measured here.
    /// </summary>
    private void OnDesktopFrame(
        CapturedFrame frame,
        OverlayTargetSnapshot target,
        double copyMs,
        double readbackMs)
    {
        lock (_sync)
        {
            if (!_isRunning || _desktop is null) return;
            var size = new global::Windows.Graphics.SizeInt32
            {
                Width = target.PhysicalBounds.Width,
                Height = target.PhysicalBounds.Height,
            };
            var geometry = UpdateGeometry(size, target);
            _width = size.Width; _height = size.Height;
            // Sets the first-frame time only while it is still 0, so later frames never overwrite
            // it.
            Interlocked.CompareExchange(ref _firstFrameUtcTicks, DateTimeOffset.UtcNow.UtcTicks, 0);
            // The _requiredFrames > 0 check stops the default threshold of 0 from completing a
            // target that no waiter has asked for.
            if (++_receivedFrames >= _requiredFrames && _requiredFrames > 0)
                _frameTarget.TrySetResult(true);

            // Throttled frames still count as received, but they are not recorded, copied or
            // published.
            if (!_readbackCadence.TryAcquire(MinimumFrameInterval, geometry.Revision))
            {
                _throttledFrames++;
                return;
            }

            lock (_copyTimingSync)
            {
                _copyTimings[_copyTimingNext] = copyMs;
                _readbackTimings[_copyTimingNext] = readbackMs;
                _copyTimingNext = (_copyTimingNext + 1) % _copyTimings.Length;
                if (_copyTimingCount < _copyTimings.Length) _copyTimingCount++;
            }
            _copiedFrames++;
            _stagingCopyVerified = true;
            if (_copiedFrames >= _requiredCopiedFrames && _requiredCopiedFrames > 0)
                _copyTarget.TrySetResult(true);
            if (_latestFrames is not null)
                _latestFrames.Publish(frame.RetainWithGeometryRevision(geometry.Revision));
        }
    }

    /// <summary>
    /// Ignored after Dispose, when stopped or when no lease is held. Otherwise it records the error
    /// message, stops everything and restarts through Start(0), and any failure is recorded as a
    /// callback exception rather than thrown.
    /// </summary>
    private void FallBackFromDesktop(Exception error)
    {
        lock (_lifecycleSync)
        {
            if (_disposed || !_isRunning || _desktop is null) return;
            _desktopFailed = true;
            DesktopFallbackReason = error.Message;
            try
            {
                StopCore();
                var previous = Geometry;
                // Bumping the revision marks a change even when the dimensions stay the same;
                // UpdateGeometry compares fields, not revisions, so later frames of equal size
                // keep this bumped snapshot.
                if (previous is not null)
                    Volatile.Write(ref _geometry,
                        previous with { Revision = previous.Revision + 1 });
                Start(0);
            }
            catch (Exception exception)
            {
                RecordCallbackException(exception);
            }
        }
    }

    private void NotifyFallback()
    {
        // Subscriber exceptions are swallowed and only their type name is traced, so a faulty
        // handler cannot break the capture path.
        try
        {
            FallingBackToWgc?.Invoke();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Capture fallback notice: " + exception.GetType().Name);
        }
    }

    private void OnFrameArrived(WgcFramePool sender, object args)
    {
        Interlocked.Increment(ref _frameArrivedEntries);
        global::Windows.Graphics.SizeInt32? pendingResize = null;
        lock (_sync)
        {
            // Frames from a stopped or replaced pool count as dropped.
            if (!_isRunning || !ReferenceEquals(sender, _framePool))
            {
                Interlocked.Increment(ref _droppedFrames);
                return;
            }
            // Set inside _sync so that StopCore, after clearing _isRunning, can rely on the flag
            // to know whether a handler is still active; overlapping callbacks are dropped.
            if (Interlocked.Exchange(ref _frameHandlerActive, 1) != 0)
            {
                Interlocked.Increment(ref _droppedFrames);
                return;
            }
        }
        try
        {
            // The frame is disposed when the try block exits, on every path.
            using var frame = sender.TryGetNextFrame();
            if (frame is null)
            {
                Interlocked.Increment(ref _tryGetNextFrameNulls);
                Interlocked.Increment(ref _droppedFrames);
                return;
            }

            var size = frame.ContentSize;
            if (size.Width <= 0 || size.Height <= 0) { Interlocked.Increment(ref _droppedFrames); return; }
            Interlocked.CompareExchange(ref _firstFrameUtcTicks, DateTimeOffset.UtcNow.UtcTicks, 0);
            Volatile.Write(ref _width, size.Width);
            Volatile.Write(ref _height, size.Height);
            // Without a target window the frame is described by a synthetic snapshot sized to the
            // content at 96 DPI; otherwise the live window is read.
            var target = _targetWindow == IntPtr.Zero
                ? new OverlayTargetSnapshot(
                    new TargetId("wgc-window"),
                    new WindowRect(0, 0, size.Width, size.Height),
                    96,
                    "WGC",
                    true,
                    false,
                    false)
                : WindowOverlayTargetReader.Read(_targetWindow, new TargetId("wgc-window"));
            // Frames the target cannot present are dropped before they are counted as received.
            if (!target.CanPresent)
            {
                Interlocked.Increment(ref _droppedFrames);
                return;
            }
            var geometry = UpdateGeometry(size, target);
            // Arrivals are counted before throttling and before the copy, so WaitForFramesAsync
            // can be satisfied even if no frame is ever copied.
            if (Interlocked.Increment(ref _receivedFrames) >= Interlocked.Read(ref _requiredFrames)
                && _requiredFrames > 0)
                _frameTarget.TrySetResult(true);

            using var sourceTexture = Direct3D11SurfaceInterop.GetTexture(frame.Surface);
            var description = sourceTexture.Description;
            // Content larger than the texture cannot be copied whole. For example, 1920x1080
            // content in a 1280x720 texture is dropped and the pool is rebuilt at 1920x1080 in the
            // finally block.
            if (size.Width > (int)description.Width || size.Height > (int)description.Height)
            {
                pendingResize = size;
                Interlocked.Increment(ref _droppedFrames);
                return;
            }
            // Content that fits but differs from the pool size is still copied, and the pool is
            // rebuilt afterwards.
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
                pendingResize = size;
            // Throttled frames are counted separately and not as dropped.
            if (!_readbackCadence.TryAcquire(MinimumFrameInterval, geometry.Revision))
            {
                Interlocked.Increment(ref _throttledFrames);
                return;
            }
            CopyCpuFrame(sourceTexture, size, target, geometry);
        }
        catch (Exception error)
        {
            // Exceptions are recorded instead of rethrown into the WinRT event source, and pending
            // waiters are faulted.
            RecordCallbackException(error);
        }
        finally
        {
            try
            {
                if (pendingResize is { } size)
                {
                    lock (_sync)
                    {
                        // The pool is rebuilt only if the session is still running on the same
                        // pool, checked under the same lock StopCore uses.
                        if (_isRunning && ReferenceEquals(sender, _framePool))
                        {
                            sender.Recreate(
                                _device.WinRtDevice,
                                WindowsDxFormat.B8G8R8A8UIntNormalized,
                                BufferCount,
                                size);
                            _poolSize = size;
                            Interlocked.Increment(ref _framePoolRebuilds);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                RecordCallbackException(error);
            }
            finally
            {
                lock (_sync)
                {
                    try
                    {
                        // Covers a Stop that happened during this callback and could not release
                        // the staging texture or buffers itself.
                        if (!_isRunning)
                        {
                            ReleaseStagingTexture();
                            _frameBuffers.Clear();
                        }
                    }
                    catch (Exception error)
                    {
                        RecordCallbackException(error);
                    }
                    finally
                    {
                        // Cleared last and under _sync, after any cleanup, so StopCore's drain
                        // sees the handler finished only once it no longer touches shared state.
                        Volatile.Write(ref _frameHandlerActive, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Faults both pending targets. Because faulted sources are not replaced, later waits rethrow
    /// this exception.
    /// </summary>
    private void RecordCallbackException(Exception exception)
    {
        Interlocked.Increment(ref _callbackExceptions);
        Volatile.Write(ref _lastCallbackException, exception);
        _frameTarget.TrySetException(exception);
        _copyTarget.TrySetException(exception);
    }

    /// <summary>
    /// Returns the existing snapshot when the size, target bounds, DPI and monitor all match;
    /// otherwise it publishes a new one with the next revision. The first snapshot is revision 1,
    /// and a resize from revision 3 yields 4.
    /// </summary>
    private CaptureGeometrySnapshot UpdateGeometry(
        global::Windows.Graphics.SizeInt32 size,
        OverlayTargetSnapshot target)
    {
        var previous = Geometry;
        if (previous is not null
            && previous.Width == size.Width
            && previous.Height == size.Height
            && previous.TargetWidth == target.PhysicalBounds.Width
            && previous.TargetHeight == target.PhysicalBounds.Height
            && previous.TargetDpi == target.Dpi
            && previous.MonitorId == target.MonitorId)
        {
            return previous;
        }
        var next = new CaptureGeometrySnapshot(
            (previous?.Revision ?? 0) + 1,
            size.Width,
            size.Height,
            target.PhysicalBounds.Width,
            target.PhysicalBounds.Height,
            target.Dpi,
            target.MonitorId);
        Volatile.Write(ref _geometry, next);
        return next;
    }

    private void CopyCpuFrame(
        ID3D11Texture2D source,
        global::Windows.Graphics.SizeInt32 size,
        OverlayTargetSnapshot target,
        CaptureGeometrySnapshot geometry)
    {
        long captureStart = Stopwatch.GetTimestamp();

        // The staging description copies the source texture and changes only usage, binding, CPU
        // access and misc flags, so it keeps the full texture size even when the content is
        // smaller.
        var description = source.Description;
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.CPUAccessFlags = CpuAccessFlags.Read;
        description.MiscFlags = ResourceOptionFlags.None;
        // A new staging texture is created only when none exists or the description changed, for
        // example after a pool rebuild; StagingAllocations counts these creations.
        if (_stagingTexture is null || !_stagingDescription.Equals(description))
        {
            ReleaseStagingTexture();
            _stagingTexture = _device.D3DDevice.CreateTexture2D(description);
            _stagingDescription = description;
            Interlocked.Increment(ref _stagingAllocations);
        }

        var staging = _stagingTexture;
        var context = _device.D3DDevice.ImmediateContext;
        // Copies the whole texture; only the content rectangle is read back below.
        context.CopyResource(staging, source);
        long afterSubmit = Stopwatch.GetTimestamp();

        MappedSubresource mapped = default;
        bool mappedSuccessfully = false;
        try
        {
            mapped = context.Map(staging, 0, MapMode.Read, MapFlags.None);
            // Set right after Map succeeds, so the finally block unmaps even when the checks below
            // throw.
            mappedSuccessfully = true;
            if (mapped.DataPointer == IntPtr.Zero || mapped.RowPitch == 0)
                throw new InvalidOperationException("Staging texture map returned no readable data.");

            long afterMap = Stopwatch.GetTimestamp();
            var readback = Stopwatch.GetElapsedTime(captureStart, afterMap);
            // Source rows advance by RowPitch, which can exceed width times 4, but only size.Width
            // by size.Height pixels are copied, into a buffer from _frameBuffers.
            var owned = BgraFrameCopy.CopyMappedRows(
                mapped.DataPointer,
                checked((int)mapped.RowPitch),
                size.Width,
                size.Height,
                out var copyDuration,
                _frameBuffers);

            lock (_copyTimingSync)
            {
                // Submit time runs from the start to after CopyResource; map time runs from there
                // to after Map.
                _lastGpuSubmitMilliseconds = Stopwatch.GetElapsedTime(captureStart, afterSubmit).TotalMilliseconds;
                _lastGpuMapMilliseconds = Stopwatch.GetElapsedTime(afterSubmit, afterMap).TotalMilliseconds;
                _copyTimings[_copyTimingNext] = copyDuration.TotalMilliseconds;
                _readbackTimings[_copyTimingNext] = readback.TotalMilliseconds;
                _copyTimingNext = (_copyTimingNext + 1) % _copyTimings.Length;
                if (_copyTimingCount < _copyTimings.Length) _copyTimingCount++;
            }
            CapturedFrame? ownedFrame = null;
            try
            {
                // The output stride is tightly packed: a width of 1000 gives 4000 bytes per row,
                // whatever the staging RowPitch was. The checked multiply throws on overflow.
                ownedFrame = new CapturedFrame(
                    FrameId.New(),
                    DateTimeOffset.UtcNow,
                    new TargetId("wgc-window"),
                    size.Width,
                    size.Height,
                    checked(size.Width * 4),
                    CapturePixelFormat.Bgra8,
                    owned,
                    target.PhysicalBounds,
                    target.Dpi,
                    target.MonitorId)
                { CaptureGeometryRevision = geometry.Revision };
            }
            catch
            {
                // If the frame cannot be built, the buffer is disposed here because no frame owns
                // it yet.
                owned.Dispose();
                throw;
            }
            if (Interlocked.Increment(ref _copiedFrames) >= Interlocked.Read(ref _requiredCopiedFrames)
                && _requiredCopiedFrames > 0)
                _copyTarget.TrySetResult(true);
            Volatile.Write(ref _stagingCopyVerified, true);
            // With no exchange the frame is still counted as copied and then disposed right away.
            if (_latestFrames is null)
            {
                ownedFrame.Dispose();
                return;
            }
            _latestFrames.Publish(ownedFrame);
        }
        finally
        {
            if (mappedSuccessfully) context.Unmap(staging, 0);
        }
    }

    /// <summary>
    /// The field is cleared before Dispose, so a failing Dispose does not leave a disposed texture
    /// referenced.
    /// </summary>
    private void ReleaseStagingTexture()
    {
        var staging = _stagingTexture;
        _stagingTexture = null;
        staging?.Dispose();
    }

    /// <summary>
    /// Copies only the filled part of the ring under the lock and sorts outside it; it returns (0,
    /// 0) before any sample exists.
    /// </summary>
    private (double P50, double P95) GetCopyPercentiles(bool readback = false)
    {
        double[] observed;
        lock (_copyTimingSync)
        {
            if (_copyTimingCount == 0) return (0, 0);
            observed = new double[_copyTimingCount];
            Array.Copy(readback ? _readbackTimings : _copyTimings, observed, _copyTimingCount);
        }
        Array.Sort(observed);
        return (Percentile(observed, 0.50), Percentile(observed, 0.95));
    }

    /// <summary>
    /// Nearest-rank percentile. With 10 samples, P50 takes index ceil(5)-1 = 4 and P95 takes index
    /// ceil(9.5)-1 = 9, the largest.
    /// </summary>
    private static double Percentile(double[] sorted, double percentile)
    {
        int index = (int)Math.Ceiling(percentile * sorted.Length) - 1;
        return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
    }

    /// <summary>
    /// Completes the closed target first so waiters wake even if Stop throws; a Stop failure then
    /// faults only the frame target.
    /// </summary>
    private void OnItemClosed(WgcItem sender, object args)
    {
        Interlocked.Increment(ref _targetClosedCount);
        _targetClosed.TrySetResult(true);
        try { Stop(); }
        catch (Exception exception) { _frameTarget.TrySetException(exception); }
    }

    public void Dispose()
    {
        // _disposed is set under _sync inside the lifecycle lock, so a concurrent fallback or
        // second Dispose sees it and returns.
        lock (_lifecycleSync)
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _itemHandle.Item.Closed -= OnItemClosed;
            // Frame buffers are disposed even when StopCore throws, and its exception still
            // propagates.
            try { StopCore(); }
            finally { _frameBuffers.Dispose(); }
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Completion is signalled under _sync in OnDesktopFrame; asynchronous continuations keep
    /// waiter code from running inline inside that lock or inside a capture callback.
    /// </summary>
    private static TaskCompletionSource<bool> NewCompletionSource()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Runs a cleanup step and, if it throws, attaches the failure to the given exception's Data
    /// under a key that names the stage, so the original exception is the one reported.
    /// </summary>
    private static void TryCleanup(
        Action cleanup,
        Exception initializationException,
        string cleanupStage)
    {
        try
        {
            cleanup();
        }
        catch (Exception cleanupException)
        {
            initializationException.Data["WIN-002B cleanup failure: " + cleanupStage] = cleanupException;
        }
    }

    /// <summary>
    /// The first failing step is wrapped and becomes the exception StopCore throws; later failures
    /// are attached to its Data under stage-named keys, so every step still runs.
    /// </summary>
    private static void TryStopCleanup(
        Action cleanup,
        string cleanupStage,
        ref Exception? firstException)
    {
        try { cleanup(); }
        catch (Exception exception)
        {
            if (firstException is null)
                firstException = new InvalidOperationException(
                    cleanupStage + " failed during capture stop.",
                    exception);
            else
                firstException.Data["WIN-002C cleanup failure: " + cleanupStage] = exception;
        }
    }
}
