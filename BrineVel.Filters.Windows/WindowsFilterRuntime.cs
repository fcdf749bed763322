/*
 * Runs a live capture-and-filter pipeline for one target window. Start checks the target, then
 * builds a D3D11 device, a capture item, a free-threaded frame pool and session, an output window
 * and a GPU renderer, and launches a background render thread. Frame arrivals only signal an
 * event; the render thread drains the pool under _gate, copies the newest frame, draws and
 * presents when the renderer's frame-ready handle allows. A 33 ms dispatcher timer watches the
 * target, decides visibility, requests redraws and publishes status. Stop and Dispose must run on
 * the constructing thread's dispatcher.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using BrineVel.Filters;
using BrineVel.Platform.Windows;
using System.Windows.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using WinRT;

namespace BrineVel.Filters.Windows;

/// <summary>
/// Start, Stop, SetEnabled, GetTargets and Dispose call VerifyAccess, so they must run on the
/// thread that constructed the instance; UpdateParameters and CaptureOutputAsync do not check the
/// thread.
/// </summary>
public sealed class WindowsFilterRuntime : IFilterRuntime
{
    /// <summary>
    /// Read during field initialization, so the constructing thread's dispatcher hosts the timer
    /// and every VerifyAccess check.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Guards state shared by the UI thread, the render thread and capture callbacks; the render
    /// thread holds it for a whole drain, draw and present pass.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Auto-reset, so several Set calls made before the render thread waits again collapse into one
    /// wake-up.
    /// </summary>
    private readonly AutoResetEvent _renderRequested = new(false);
    /// <summary>
    /// Manual-reset so it stays signaled once set; Start resets it before launching a new render
    /// thread.
    /// </summary>
    private readonly ManualResetEvent _renderStop = new(false);
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Source of the foreground window handle; the public constructor supplies
    /// Native.GetForegroundWindow, and the internal one accepts another.
    /// </summary>
    private readonly Func<nint> _foregroundWindow;
    private Thread? _renderThread;
    private FilterParameters _parameters = FilterParameters.Neutral;
    private bool _enabled = true;

    /// <summary>
    /// Exposes the renderer's frame-ready handle as a WaitHandle; ownsHandle is false, so disposing
    /// the wrapper leaves the handle itself open.
    /// </summary>
    private sealed class BorrowedWaitHandle : WaitHandle
    {
        public BorrowedWaitHandle(nint handle)
        {
            SafeWaitHandle = new SafeWaitHandle(handle, false);
        }
    }

    private D3D11CaptureDevice? _device;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private FilterOutputWindow? _window;
    private GpuFilterRenderer? _renderer;
    private CaptureTarget? _target;
    private FilterDisplayMode _mode;
    /// <summary>
    /// Size the frame pool was created or last recreated with; a frame whose content size differs
    /// makes the render loop recreate the pool.
    /// </summary>
    private SizeInt32 _poolSize;
    private bool _running;
    private bool _disposed;
    /// <summary>
    /// Set once any frame has been copied into the renderer; Start and Stop clear it.
    /// </summary>
    private bool _frameValid;
    /// <summary>
    /// Requests a draw without a new frame (parameters, enable state, output size, becoming
    /// visible, snapshot); cleared after each render pass.
    /// </summary>
    private bool _redraw;
    /// <summary>
    /// Whether the timer decided the output is shown; while false the render loop draws nothing
    /// unless in Preview or a snapshot is pending.
    /// </summary>
    private bool _displayVisible;
    /// <summary>
    /// The _previous fields hold counter values from the last status update, so the timer can turn
    /// deltas into rates.
    /// </summary>
    private long _presented, _previousPresented, _previousReceived;
    private int _width, _height;
    private double _frameAge, _averageProcess, _fps, _captureFps, _displayRefreshRate;
    private long _lastFrameAt, _lastStatusAt, _lastHdrCheck;
    private nint _lastMonitor;
    private uint _targetProcessId;
    private int _outputWidth, _outputHeight;
    /// <summary>
    /// _replacedFrames counts frames drained from the pool but superseded by a newer one before
    /// being drawn; _presentBusy counts presents that TryPresent refused.
    /// </summary>
    private long _receivedFrames, _replacedFrames, _presentBusy;
    /// <summary>
    /// Holds at most the last 240 submit times in milliseconds, for the percentile and maximum in
    /// PerformanceCounters.
    /// </summary>
    private readonly Queue<double> _submitSamples = [];
    private bool _borderlessAllowed;
    private string? _fault;
    private string? _shortcutWarning;
    private string? _borderWarning;
    private string? _captureIntervalWarning;
    /// <summary>
    /// At most one read-back is outstanding; the render loop completes it, Stop cancels it and a
    /// render failure faults it.
    /// </summary>
    private TaskCompletionSource<OutputImage>? _snapshot;
    internal nint OutputHandle => _window?.Handle ?? 0;
    internal object? CaptureClockSample { get; private set; }
    internal string? BorderAccessResult { get; private set; }
    internal double? CaptureUpdateIntervalMilliseconds { get; private set; }
    /// <summary>
    /// Sorts a copy of the samples under the lock; with 240 samples the 95th-percentile index is
    /// (int)(239 * 0.95) = 227, and with one sample it is 0.
    /// </summary>
    internal object PerformanceCounters { get { lock (_gate) { double[] values = _submitSamples.Order().ToArray(); return new
{
    FramesReceived = _receivedFrames,
    FramesReplaced = _replacedFrames,
    PresentedFrames = _presented,
    PresentBusy = _presentBusy,
    P95SubmitMilliseconds = values.Length == 0 ? 0 : values[(int)((values.Length - 1) * 0.95)],
    MaxSubmitMilliseconds = values.Length == 0 ? 0 : values[^1],
    BorderAccess = BorderAccessResult,
    CaptureUpdateIntervalMilliseconds,
    DisplayRefreshRate = _displayRefreshRate
}; } } }

    public event Action<FilterRuntimeStatus>? StatusChanged;
    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                return _running;
            }
        }
    }

    public WindowsFilterRuntime() : this(Native.GetForegroundWindow)
    {
    }

    internal WindowsFilterRuntime(Func<nint> foregroundWindow)
    {
        _foregroundWindow = foregroundWindow;
        // Input priority with a 33 ms interval gives roughly 30 ticks per second on the dispatcher
        // thread.
        _timer = new DispatcherTimer(DispatcherPriority.Input, _dispatcher) { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += OnTick;
    }

    public IReadOnlyList<CaptureTarget> GetTargets()
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Native.GetTargets();
    }

    /// <summary>
    /// Requests borderless capture access where the OS build and API allow, records the outcome in
    /// BorderAccessResult and a warning, then calls Start.
    /// </summary>
    public async Task StartAsync(CaptureTarget target, FilterDisplayMode displayMode, CancellationToken cancellationToken = default)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        _borderlessAllowed = false;
        _borderWarning = null;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348) &&
            ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", nameof(GraphicsCaptureSession.IsBorderRequired)))
        {
            try
            {
                AppCapabilityAccessStatus status = await CaptureSessionOptions.RequestBorderlessAccessAsync(cancellationToken);
                _borderlessAllowed = status == AppCapabilityAccessStatus.Allowed;
                BorderAccessResult = status.ToString();
                if (!_borderlessAllowed) _borderWarning = "系统未允许无边框捕获，黄色提示框会保留。";
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                BorderAccessResult = exception.GetType().Name;
                _borderWarning = "无法取得无边框捕获权限，黄色提示框会保留。";
            }
        }
        else
        {
            BorderAccessResult = "Unsupported";
            _borderWarning = "此 Windows 版本不支持关闭捕获黄框。";
        }
        // Both checks are repeated because the await lets cancellation or Dispose happen before
        // Start runs.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        Start(target, displayMode);
    }

    /// <summary>
    /// Rejects a target that is gone, hidden, minimized, owned by another process or unsupported
    /// before touching any existing session, then stops the previous run and builds the new
    /// pipeline.
    /// </summary>
    public void Start(CaptureTarget target, FilterDisplayMode displayMode)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(target);
        if (!Enum.IsDefined(displayMode)) throw new ArgumentOutOfRangeException(nameof(displayMode));
        if (!Native.IsWindow(target.Handle) || !Native.IsWindowVisible(target.Handle))
        {
            throw new InvalidOperationException("目标窗口已关闭或隐藏，请等待自动识别后重试。");
        }
        if (Native.IsIconic(target.Handle)) throw new InvalidOperationException("目标窗口已最小化，请恢复窗口后再开启滤镜。");
        Native.GetWindowThreadProcessId(target.Handle, out uint processId);
        // An owner id of zero, or one that differs from a positive target.ProcessId, rejects the
        // target.
        if (processId == 0 || (target.ProcessId > 0 && processId != (uint)target.ProcessId))
            throw new InvalidOperationException("目标窗口的所属程序已改变，请等待自动识别后重试。");
        // When the target carries no process id, the owner is matched by process name instead,
        // ignoring case.
        if (target.ProcessId == 0 && !string.IsNullOrWhiteSpace(target.ProcessName))
        {
            using Process actual = Process.GetProcessById((int)processId);
            if (!string.Equals(actual.ProcessName, target.ProcessName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("目标窗口的所属程序已改变，请等待自动识别后重试。");
        }
        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new InvalidOperationException("此 Windows 会话不支持窗口画面捕获。");
        }

        // Releases any previous session and joins its render thread before new resources are
        // created; this also publishes a stop status.
        Stop();
        try
        {
            _target = target;
            _mode = displayMode;
            _targetProcessId = processId;
            _device = D3D11CaptureDevice.Create();
            EnsureSdr(target.Handle);
            _lastMonitor = Native.MonitorFromWindow(target.Handle, 2);
            _lastHdrCheck = Stopwatch.GetTimestamp();
            _displayRefreshRate = DisplayEnvironment.ReadRefreshRate(target.Handle);
            _item = GraphicsCaptureItemFactory.CreateForWindow(target.Handle).Item;
            _poolSize = _item.Size;
            if (_poolSize.Width <= 0 || _poolSize.Height <= 0) throw new InvalidOperationException("目标窗口没有可捕获的画面。");
            _window = new FilterOutputWindow(displayMode == FilterDisplayMode.Overlay);
            // Captured locally so a close event from this window stops the runtime only while it
            // is still the current output, not a later one.
            FilterOutputWindow currentOutput = _window;
            _window.CloseRequested += () => OnOutputClosed(currentOutput);
            _window.Hotkey += OnHotkey;
            if (displayMode == FilterDisplayMode.Overlay) _window.Position(Native.TargetBounds(target.Handle));
            (int width, int height) = _window.GetSize();
            // The renderer is sized to the output window, not to the captured content.
            _renderer = new GpuFilterRenderer(_device, _window.Handle, width, height);

            // Free-threaded, so FrameArrived is raised without a dispatcher; the pool holds two
            // buffers at the current item size.
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device.WinRtDevice,
                global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            _pool.FrameArrived += OnFrameArrived;
            _item.Closed += OnTargetClosed;
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            if (_borderlessAllowed && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
                CaptureSessionOptions.SetBorderRequired(_session, false);
            ConfigureCaptureInterval();

            // Ids 1 and 2 match OnHotkey: 1 toggles the filter and 2 stops.
            bool key1 = Native.RegisterHotKey(_window.Handle, 1, Native.MOD_NOREPEAT, Native.VK_F6);
            bool key2 = Native.RegisterHotKey(_window.Handle, 2, Native.MOD_NOREPEAT, Native.VK_F7);
            _shortcutWarning = key1 && key2 ? null : "快捷键已被其他程序占用，请使用界面的开关或停止按钮。";

            // Counters are reset and the thread and capture started under the lock, so the render
            // thread and frame callbacks cannot see a half-reset state; the new thread blocks on
            // the lock until this block ends.
            lock (_gate)
            {
                _running = true;
                _fault = null;
                _frameValid = false;
                _displayVisible = false;
                _presented = _previousPresented = 0;
                _width = _height = 0;
                _averageProcess = _frameAge = _fps = 0;
                _lastFrameAt = 0;
                _receivedFrames = _replacedFrames = _presentBusy = 0;
                _submitSamples.Clear();
                _previousReceived = 0;
                _captureFps = 0;
                _outputWidth = width;
                _outputHeight = height;
                CaptureClockSample = null;
                _lastStatusAt = Stopwatch.GetTimestamp();
                _redraw = false;
                _renderStop.Reset();
                _renderThread = new Thread(RenderLoop) { IsBackground = true, Name = "BrineVel filter renderer" };
                _renderThread.Start();
                _session.StartCapture();
            }
            _timer.Start();
            Publish(displayMode == FilterDisplayMode.Overlay ? "捕获已启动，切回目标窗口即可显示滤镜。" : "正在等待目标窗口的第一帧画面。");
        }
        catch
        {
            Stop();
            throw;
        }
    }

    /// <summary>
    /// On build 26100 or later with the property present, asks for a 1 ms minimum update interval
    /// and records the interval the helper returns in milliseconds; otherwise or on failure it
    /// leaves null and sets a warning.
    /// </summary>
    private void ConfigureCaptureInterval()
    {
        CaptureUpdateIntervalMilliseconds = null;
        _captureIntervalWarning = null;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100) && ApiInformation.IsPropertyPresent(
            "Windows.Graphics.Capture.GraphicsCaptureSession", nameof(GraphicsCaptureSession.MinUpdateInterval)))
        {
            try
            {
                CaptureUpdateIntervalMilliseconds = CaptureSessionOptions.SetMinimumUpdateInterval(
                    _session!, TimeSpan.FromMilliseconds(1)).TotalMilliseconds;
            }
            catch (Exception)
            {
                _captureIntervalWarning = "系统未接受高频捕获请求，捕获速度可能跟不上高刷新率。";
            }
        }
        else _captureIntervalWarning = "此 Windows 版本不支持指定捕获更新间隔，高刷新率需实测。";
    }

    /// <summary>
    /// Searches every adapter's outputs for the one on the window's monitor and throws if it
    /// reports the ST 2084 BT.2020 color space; it returns after the first matching output and
    /// returns silently if none matches.
    /// </summary>
    private static void EnsureSdr(nint hwnd)
    {
        nint monitor = Native.MonitorFromWindow(hwnd, 2);
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out IDXGIAdapter1? adapter).Success; adapterIndex++)
        {
            using (adapter)
            {
                for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out IDXGIOutput? output).Success; outputIndex++)
                {
                    using (output)
                    {
                        if (output.Description.Monitor != monitor) continue;
                        using IDXGIOutput6? outputSix = output.QueryInterfaceOrNull<IDXGIOutput6>();
                        if (outputSix is not null && outputSix.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020)
                            throw new InvalidOperationException("首版滤镜仅支持 SDR，请先关闭该显示器的 Windows HDR。");
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raised on a capture thread; it only wakes the render thread, ignoring frames once stopped or
    /// from a pool that is no longer current.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        if (!Volatile.Read(ref _running) || sender != Volatile.Read(ref _pool)) return;
        // The event may already be disposed by Dispose when a late frame arrives, so that
        // exception is ignored.
        try { _renderRequested.Set(); }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Runs on its own thread until the stop event fires or _running is cleared; all work between
    /// waits happens under _gate.
    /// </summary>
    private void RenderLoop()
    {
        Direct3D11CaptureFrame? pending = null;
        // The renderer outlives this loop because Stop joins the thread before disposing the
        // renderer.
        using var frameReady = new BorrowedWaitHandle(_renderer!.FrameReadyHandle);
        // Index 0 is always the stop event so it wins over other signals; the frame-ready handle
        // (index 2) is waited on only while presentation pacing is pending.
        WaitHandle[] frameEvents = [_renderStop, _renderRequested];
        WaitHandle[] displayEvents = [_renderStop, _renderRequested, frameReady];
        bool retryPacingActive = false;
        bool framePacingReady = false;
        bool framePacingFailed = false;
        try
        {
            while (true)
            {
                // A timeout is used only after a failed present; it wakes the loop the same way a
                // render request does.
                int which = WaitHandle.WaitAny(retryPacingActive ? displayEvents : frameEvents,
                    framePacingFailed ? FilterFramePacing.RetryDelayMilliseconds(_displayRefreshRate) : Timeout.Infinite);
                if (which == 0) break;
                if (retryPacingActive && which == 2) framePacingReady = true;
                retryPacingActive = false;
                lock (_gate)
                {
                    if (!_running) break;
                    // Drains up to 8 frames per pass, keeping only the newest; with 3 frames
                    // queued and none pending, received rises by 3 and replaced by 2.
                    for (int i = 0; i < 8; i++)
                    {
                        Direct3D11CaptureFrame? next = _pool!.TryGetNextFrame();
                        if (next is null) break;
                        _receivedFrames++;
                        if (pending is not null) { pending.Dispose(); _replacedFrames++; }
                        pending = next;
                    }
                    if (pending is not null)
                    {
                        SizeInt32 size = pending.ContentSize;
                        // A frame with empty content is dropped and continue releases the lock to
                        // wait again.
                        if (size.Width <= 0 || size.Height <= 0)
                        {
                            pending.Dispose();
                            pending = null;
                            continue;
                        }
                        // On a size change the frame is copied first so its image is kept, then
                        // the pool is recreated at the new size and the loop re-signals itself.
                        if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
                        {
                            CopyPendingFrame(pending);
                            pending.Dispose();
                            pending = null;
                            _poolSize = size;
                            _pool!.Recreate(_device!.WinRtDevice, global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                            _renderRequested.Set();
                        }
                    }

                    bool displayActive = _mode == FilterDisplayMode.Preview ||
                                         _displayVisible ||
                                         _snapshot is not null;
                    if (!displayActive)
                    {
                        // While hidden only the first frame is copied, so _frameValid can let the
                        // timer show the output; later frames wait in pending and are replaced by
                        // newer ones.
                        if (!_frameValid && pending is not null) CopyPendingFrame(pending);
                        continue;
                    }
                    // Without a new frame a pass does work only for a requested redraw of a valid
                    // frame or to retry a failed present.
                    if (pending is null && (!_frameValid || !_redraw) && !framePacingFailed)
                        continue;

                    // Polls frame-ready without blocking; after a failed present pacing counts as
                    // ready so the retry runs on the timeout path.
                    if (!framePacingReady) framePacingReady = framePacingFailed || frameReady.WaitOne(0);
                    if (!framePacingReady)
                    {
                        retryPacingActive = true;
                        continue;
                    }

                    long started = Stopwatch.GetTimestamp();
                    // Brings the renderer to the output size the timer last recorded.
                    if (_renderer!.Width != _outputWidth || _renderer.Height != _outputHeight)
                        _renderer.Resize(_outputWidth, _outputHeight);
                    bool draw = pending is not null || _redraw;
                    if (pending is not null)
                    {
                        CopyPendingFrame(pending);
                        pending.Dispose();
                        pending = null;
                    }
                    if (draw) _renderer.Draw(_parameters, _enabled);
                    // A pass that serves a snapshot is flagged so its read-back time stays out of
                    // the submit statistics.
                    bool diagnosticReadback = _snapshot is not null;
                    CompleteSnapshot();
                    _redraw = false;
                    // A refused present sets pacing retry with a timeout; the next pass presents
                    // again and skips the draw unless new work arrived.
                    if (_renderer.TryPresent())
                    {
                        RecordPresentation(started, diagnosticReadback);
                        framePacingReady = false;
                        framePacingFailed = false;
                    }
                    else
                    {
                        _presentBusy++;
                        retryPacingActive = true;
                        framePacingFailed = true;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Only the first fault is kept; the timer later sees it and calls Stop on the
            // dispatcher thread.
            lock (_gate)
            {
                _fault ??= "画面处理已停止：" + exception.Message;
                _snapshot?.TrySetException(exception);
                _snapshot = null;
            }
        }
        finally
        {
            // Releases a frame still held when the loop exits; a failure here becomes the fault
            // only if none was recorded.
            try { pending?.Dispose(); }
            catch (Exception exception)
            {
                lock (_gate) _fault ??= "捕获帧释放失败：" + exception.Message;
            }
        }
    }

    /// <summary>
    /// Caller holds _gate. Frame age compares SystemRelativeTime with the Stopwatch arrival time in
    /// milliseconds: captured at 1000.0 and arrived at 1012.5 gives 12.5, while a negative age is
    /// reported as -1.
    /// </summary>
    private void CopyPendingFrame(Direct3D11CaptureFrame frame)
    {
        using ID3D11Texture2D texture = Direct3D11SurfaceInterop.GetTexture(frame.Surface);
        long arrived = Stopwatch.GetTimestamp();
        _renderer!.CopyFrame(texture);
        _width = frame.ContentSize.Width;
        _height = frame.ContentSize.Height;
        _lastFrameAt = arrived;
        _frameValid = true;
        _redraw = true;
        double captureMilliseconds = frame.SystemRelativeTime.TotalMilliseconds;
        double arrivedMilliseconds = arrived * 1000.0 / Stopwatch.Frequency;
        double age = arrivedMilliseconds - captureMilliseconds;
        _frameAge = age >= 0 ? age : -1;
        // Records only the first sample after Start, which resets it to null.
        CaptureClockSample ??= new
        {
            CaptureMilliseconds = captureMilliseconds,
            ArrivedMilliseconds = arrivedMilliseconds,
            ComputedAge = age,
            Frequency = Stopwatch.Frequency
        };
    }

    /// <summary>
    /// Checks run in order: pending fault, closed target, changed owner; any of them stops the
    /// runtime with a message.
    /// </summary>
    private void OnTick(object? sender, EventArgs args)
    {
        if (!_running || _target is null || _window is null) return;
        string? fault;
        lock (_gate)
        {
            fault = _fault;
        }
        // Faults from the render thread or the capture item are acted on here because Stop must
        // run on the dispatcher thread.
        if (fault is not null)
        {
            Stop();
            Publish(fault);
            return;
        }
        if (!Native.IsWindow(_target.Handle))
        {
            Stop();
            Publish("目标窗口已关闭，滤镜已停止。");
            return;
        }
        Native.GetWindowThreadProcessId(_target.Handle, out uint currentProcessId);
        if (currentProcessId != _targetProcessId)
        {
            Stop();
            Publish("目标窗口的所属程序已改变，滤镜已停止。请等待自动识别后重试。");
            return;
        }

        try
        {
            bool targetVisible = Native.IsWindowVisible(_target.Handle) &&
                                 !Native.IsIconic(_target.Handle) &&
                                 !Native.IsCloaked(_target.Handle);
            nint foreground = Native.GetAncestor(_foregroundWindow(), 2);
            if (targetVisible)
            {
                nint monitor = Native.MonitorFromWindow(_target.Handle, 2);
                // The SDR check reruns when the window changes monitor or at least every 2
                // seconds; its exception reaches the catch below and stops the runtime.
                if (monitor != _lastMonitor || Stopwatch.GetElapsedTime(_lastHdrCheck).TotalSeconds >= 2)
                {
                    EnsureSdr(_target.Handle);
                    _lastMonitor = Native.MonitorFromWindow(_target.Handle, 2);
                    _lastHdrCheck = Stopwatch.GetTimestamp();
                    _displayRefreshRate = DisplayEnvironment.ReadRefreshRate(_target.Handle);
                }
            }
            bool framePresent;
            lock (_gate) framePresent = _frameValid;
            // Output is shown only for a visible target with a frame, and then always in Preview,
            // or in Overlay while enabled and the target is foreground.
            bool shouldDisplay = targetVisible && framePresent &&
                                 (_mode == FilterDisplayMode.Preview || (_enabled && foreground == _target.Handle));
            if (_mode == FilterDisplayMode.Overlay && targetVisible)
                _window.Position(Native.TargetBounds(_target.Handle));
            (int outputWidth, int outputHeight) = _window.GetSize();
            lock (_gate)
            {
                // Becoming visible forces a redraw so the output does not show stale content.
                if (shouldDisplay && !_displayVisible) _redraw = true;
                _displayVisible = shouldDisplay;
                if (outputWidth != _outputWidth || outputHeight != _outputHeight)
                {
                    _outputWidth = outputWidth;
                    _outputHeight = outputHeight;
                    _redraw = true;
                }
                // Wakes the render thread only when the pass would actually draw.
                if ((shouldDisplay || _snapshot is not null) && _frameValid && _redraw)
                    _renderRequested.Set();
            }
            _window.SetVisible(shouldDisplay);
            // Rates are deltas over the elapsed time; 30 presents over 0.5 s gives 60 fps.
            if (Stopwatch.GetElapsedTime(_lastStatusAt).TotalSeconds >= 0.5)
            {
                lock (_gate)
                {
                    _fps = (_presented - _previousPresented) / Stopwatch.GetElapsedTime(_lastStatusAt).TotalSeconds;
                    _captureFps = (_receivedFrames - _previousReceived) / Stopwatch.GetElapsedTime(_lastStatusAt).TotalSeconds;
                    _previousPresented = _presented;
                    _previousReceived = _receivedFrames;
                    _lastStatusAt = Stopwatch.GetTimestamp();
                }
                string mode = !_frameValid
                    ? "等待画面；若长期无画面，请切换到窗口或无边框模式。"
                    : !targetVisible
                        ? "目标窗口已最小化或隐藏，显示层已隐藏。"
                        : _mode == FilterDisplayMode.Preview
                    ? "实时预览中。"
                    : !_enabled
                        ? "原图对比中，滤镜显示层已隐藏。"
                        : foreground != _target.Handle
                            ? "切回目标窗口即可显示滤镜。"
                            : "滤镜显示中 · F6 对比 / F7 停止。";
                // Joins the mode message with whichever warnings are set, separated by spaces.
                Publish(string.Join(" ", new[] { mode, _shortcutWarning, _borderWarning, _captureIntervalWarning }.Where(s => !string.IsNullOrEmpty(s))));
            }
        }
        catch (Exception exception)
        {
            Stop();
            Publish("滤镜已停止：" + exception.Message);
        }
    }

    /// <summary>
    /// Normalizes outside the lock, then stores the result and wakes the render thread for a
    /// redraw.
    /// </summary>
    public void UpdateParameters(FilterParameters parameters)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        FilterParameters normalized = parameters.Normalized();
        lock (_gate)
        {
            _parameters = normalized;
            _redraw = true;
        }
        _renderRequested.Set();
    }

    public void SetEnabled(bool enabled)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            _enabled = enabled;
            _redraw = true;
        }
        _renderRequested.Set();
        // In Overlay mode the output is hidden at once rather than on the next tick.
        if (!enabled && _mode == FilterDisplayMode.Overlay) _window?.SetVisible(false);
        Publish(enabled ? "滤镜已开启。" : "正在对比原图。");
    }

    private void OnHotkey(int id)
    {
        if (id == 1) SetEnabled(!_enabled);
        if (id == 2) Stop();
    }

    /// <summary>
    /// Posts Stop to the dispatcher and skips it if disposed or if a newer output window has
    /// replaced this one.
    /// </summary>
    private void OnOutputClosed(FilterOutputWindow window)
    {
        _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed && _window == window) Stop();
        });
    }

    /// <summary>
    /// Only records a fault; the timer performs the actual stop.
    /// </summary>
    private void OnTargetClosed(GraphicsCaptureItem sender, object args)
    {
        lock (_gate)
        {
            if (_running && sender == _item) _fault = "目标窗口已关闭，滤镜已停止。";
        }
    }

    /// <summary>
    /// Caller holds _gate. The average is exponential with weight 0.1: an average of 10 ms and a
    /// new 20 ms sample give 11 ms.
    /// </summary>
    private void RecordPresentation(long started, bool diagnosticReadback, double previousSubmitMilliseconds = 0)
    {
        _presented++;
        if (diagnosticReadback) return;
        double milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds + previousSubmitMilliseconds;
        _averageProcess = _averageProcess == 0 ? milliseconds : _averageProcess * 0.9 + milliseconds * 0.1;
        _submitSamples.Enqueue(milliseconds);
        if (_submitSamples.Count > 240) _submitSamples.Dequeue();
    }

    internal Task<OutputImage> CaptureOutputAsync()
    {
        lock (_gate)
        {
            if (!_running) throw new InvalidOperationException("未启动实时画面。");
            if (_snapshot is not null) throw new InvalidOperationException("已有待完成的画面采样。");
            // Continuations run asynchronously so the render thread, which completes this while
            // holding _gate, never runs caller code.
            _snapshot = new TaskCompletionSource<OutputImage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _redraw = true;
            _renderRequested.Set();
            return _snapshot.Task;
        }
    }

    /// <summary>
    /// Caller holds _gate; reads the output after the draw and before the present.
    /// </summary>
    private void CompleteSnapshot()
    {
        if (_snapshot is null) return;
        _snapshot.TrySetResult(_renderer!.ReadOutput());
        _snapshot = null;
    }

    /// <summary>
    /// Teardown order: stop the timer, detach pool and session under the lock, unhook events, wake
    /// and join the render thread, then dispose resources.
    /// </summary>
    public void Stop()
    {
        if (_disposed) return;
        _dispatcher.VerifyAccess();
        var errors = new List<Exception>();
        // Collects each failure so every later step still runs.
        void Safe(Action action) { try { action(); } catch (Exception exception) { errors.Add(exception); } }

        Safe(_timer.Stop);
        Thread? thread;
        Direct3D11CaptureFramePool? pool;
        GraphicsCaptureSession? session;
        GraphicsCaptureItem? item;
        // Clearing _running and detaching the pool lets the render thread exit on its next pass
        // and makes OnFrameArrived ignore late frames.
        lock (_gate)
        {
            _running = false;
            _displayVisible = false;
            _frameValid = false;
            pool = _pool;
            session = _session;
            _pool = null;
            _session = null;
            item = _item;
            _snapshot?.TrySetCanceled();
            _snapshot = null;
        }
        Safe(() => _window?.SetVisible(false));
        if (pool is not null) Safe(() => pool.FrameArrived -= OnFrameArrived);
        if (item is not null) Safe(() => item.Closed -= OnTargetClosed);
        // Both events are set so a waiting render thread wakes and sees the stop at index 0.
        Safe(() => _renderStop.Set());
        Safe(() => _renderRequested.Set());
        thread = _renderThread;
        if (thread is not null)
        {
            // Joining retries after an interrupt; a ThreadStateException ends the wait.
            while (true)
            {
                try { thread.Join(); break; }
                catch (ThreadInterruptedException exception) { errors.Add(exception); }
                catch (ThreadStateException exception) { errors.Add(exception); break; }
            }
        }
        _renderThread = null;

        GpuFilterRenderer? renderer;
        D3D11CaptureDevice? device;
        FilterOutputWindow? window;
        // The renderer and device are taken only after the thread has exited, because the render
        // loop uses them.
        lock (_gate)
        {
            renderer = _renderer;
            _renderer = null;
            _item = null;
            device = _device;
            _device = null;
            window = _window;
            _window = null;
            _target = null;
            _fps = _captureFps = 0;
        }
        Safe(() => session?.Dispose());
        Safe(() => pool?.Dispose());
        Safe(() => renderer?.Dispose());
        IWinRTObject? native = item;
        if (native is not null) Safe(() => native.NativeObject.Dispose());
        Safe(() => device?.Dispose());
        Safe(() => window?.Dispose());

        // Reports the first failure and stores the message as the fault.
        string message = errors.Count == 0 ? "滤镜已停止。" : "滤镜已停止；部分资源释放失败：" + errors[0].Message;
        if (errors.Count > 0)
            lock (_gate) _fault = message;
        Publish(message);
    }

    /// <summary>
    /// Builds the status snapshot under the lock, then calls each handler on its own outside it.
    /// </summary>
    private void Publish(string message)
    {
        FilterRuntimeStatus status;
        lock (_gate)
        {
            status = new FilterRuntimeStatus(_running, _enabled, _presented, _fps,
                _frameAge, _averageProcess, _width, _height, message, _captureFps, _displayRefreshRate, _displayVisible);
        }
        Action<FilterRuntimeStatus>? changed = StatusChanged;
        if (changed is null) return;
        foreach (Action<FilterRuntimeStatus> handler in changed.GetInvocationList())
        {
            try { handler(status); }
            catch (Exception)
            {
                // A subscriber failure must not prevent lifecycle cleanup or status delivery.
            }
        }
    }

    /// <summary>
    /// Stops the runtime first, then releases the wait events; _disposed is set even if Stop
    /// throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _dispatcher.VerifyAccess();
        try
        {
            Stop();
        }
        finally
        {
            _disposed = true;
            _timer.Tick -= OnTick;
            try { _renderRequested.Dispose(); }
            finally { _renderStop.Dispose(); }
        }
    }
}
