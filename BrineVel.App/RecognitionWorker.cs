using System.Windows.Threading;
using BrineVel.Auth;
using BrineVel.Core;
using BrineVel.Inference.Pipeline;
using BrineVel.Platform.Windows;
using BrineVel.PriceSync;

namespace BrineVel.App;

internal sealed record RecognitionWorkerStatistics(bool IsRunning, long FailedFrames);

/// <summary>
/// The recognition behind the main window: captures the Delta Force window into a newest-frame
/// exchange, runs the page-gated recognizer on the newest frame, prices the labels from the signed
/// price catalog and shows them, with the safe-box total, in the overlay over the game.
/// </summary>
internal sealed class RecognitionWorker : IDisposable
{
    private readonly Func<RecognitionGateDecision> _authorize;
    private readonly VerifiedPriceCatalog _prices;
    private readonly Func<CancellationToken, Task<Snapshot>>? _readPrices;
    private readonly TimeProvider _time;
    private readonly CaptureRecoveryController _recovery = new();
    private Dispatcher? _dispatcher;
    private IFrameRecognizer? _recognizer;
    private IFrameRecognizer? _attached;
    private RecognitionOverlayWindow? _overlay;
    private CancellationTokenSource? _stopping;
    private D3D11CaptureDevice? _device;
    private GraphicsCaptureItemHandle? _item;
    private bool _requested;
    private bool _overlayEnabled = true;
    private int _running;
    private long _run;
    private long _failed;

    internal RecognitionWorker(
        Func<RecognitionGateDecision> authorize,
        VerifiedPriceCatalog prices,
        Func<CancellationToken, Task<Snapshot>>? readPrices = null,
        TimeProvider? time = null)
    {
        _authorize = authorize;
        _prices = prices;
        _readPrices = readPrices;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Raised on the UI thread whenever the lifecycle or the refusal changes.</summary>
    internal event Action? Changed;

    internal RecognitionLifecycleState Lifecycle { get; private set; }

    /// <summary>Why the last start was refused or why recognition stopped by itself.</summary>
    internal RecognitionGateDecision? Refusal { get; private set; }

    internal WgcCaptureSession? Capture { get; private set; }

    internal InventoryPageGatedRecognizer? PageGate { get; private set; }

    internal bool IsRequested => _requested;

    internal bool OverlayEnabled
    {
        get => _overlayEnabled;
        set
        {
            _overlayEnabled = value;
            if (!value) _overlay?.Show(null);
            Changed?.Invoke();
        }
    }

    internal RecognitionWorkerStatistics Statistics => new(
        Volatile.Read(ref _running) != 0, Interlocked.Read(ref _failed));

    /// <summary>
    /// Status lines of the recognition pane. Without a price snapshot the catalog still says why:
    /// never loaded (Unavailable) or refused (Invalid).
    /// </summary>
    internal RecognitionStatusSnapshot Status(bool modelReady, bool modelVerifying)
    {
        var now = _time.GetUtcNow();
        var price = _prices.Current?.StateAt(now) ?? _prices.Lookup(string.Empty, now).State;
        return RecognitionStatusMapper.Map(Lifecycle, Capture?.Statistics is { TargetClosed: false },
            modelReady, modelVerifying, price, _overlayEnabled);
    }

    /// <summary>Puts the page gate in front of the loaded recognizer; the recognizer stays the caller's.</summary>
    internal void Attach(IFrameRecognizer recognizer)
    {
        PageGate?.Dispose();
        PageGate = new InventoryPageGatedRecognizer(recognizer, new InventoryPageHeaderDetector(_time),
            timeProvider: _time, resetRecognitionContext: recognizer is WindowsFrameRecognizer windows ? windows.ResetPageContext : null,
            enableSafeBoxSummary: true);
        _attached = recognizer;
    }

    /// <summary>One captured frame through the page gate and the recognizer to priced labels.</summary>
    internal LabelFrame Process(CapturedFrame frame)
    {
        var gate = PageGate ?? throw new InvalidOperationException("识别器尚未就绪。");
        return PriceLabelEnricher.Apply(gate.Recognize(frame), _prices, _time.GetUtcNow());
    }

    /// <summary>Reads the signed price feed and activates it; the shape PriceAutoRefreshLoop runs.</summary>
    internal async Task<bool> SynchronizePricesAsync(CancellationToken cancellation)
    {
        if (_readPrices is null) return false;
        var snapshot = await _readPrices(cancellation).ConfigureAwait(false);
        _prices.ActivateV3(snapshot, _time.GetUtcNow());
        return true;
    }

    /// <summary>Starts recognition when the user asks for it; called on the UI thread.</summary>
    internal Task StartAsync(IFrameRecognizer? recognizer)
    {
        if (_requested) return Task.CompletedTask;
        _requested = true;
        _recognizer = recognizer;
        _dispatcher = Dispatcher.CurrentDispatcher;
        RuntimeLog.Write(RuntimeLogEvent.RecognitionRequested);
        if (_prices.Current is null && _readPrices is not null) _ = RefreshPricesOnceAsync();
        return OpenAsync();
    }

    private async Task RefreshPricesOnceAsync()
    {
        try { await SynchronizePricesAsync(CancellationToken.None); }
        catch (Exception exception) { RuntimeLog.Write(RuntimeLogEvent.PriceState, RuntimeLogLevel.Warning, exception: exception); }
        Changed?.Invoke();
    }

    private async Task OpenAsync()
    {
        var run = ++_run;
        SetLifecycle(RecognitionLifecycleState.Starting);
        // The authorizer checks identity (signed in, device, entitlement) before the model
        // licence and session; a verified model alone never starts recognition.
        var decision = _authorize();
        if (decision.Allowed && _recognizer is null)
            decision = new RecognitionGateDecision(false, "model_not_loaded", "模型尚未解密并通过兼容性检查。");
        if (!decision.Allowed)
        {
            _requested = false;
            Refusal = decision;
            SetLifecycle(RecognitionLifecycleState.Stopped);
            return;
        }
        Refusal = null;
        try
        {
            SetLifecycle(RecognitionLifecycleState.ValidatingModel);
            if (!ReferenceEquals(_attached, _recognizer)) Attach(_recognizer!);
            SetLifecycle(RecognitionLifecycleState.WaitingForGame);
            WindowTarget? target;
            while ((target = WindowTargetCatalog.FindDeltaForceGameWindow()) is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (!_requested || run != _run) return;
            }
            if (!_requested || run != _run) return;
            OpenCapture(target);
            SetLifecycle(RecognitionLifecycleState.Running);
        }
        catch (Exception exception)
        {
            RuntimeLog.Write(RuntimeLogEvent.CaptureFailed, RuntimeLogLevel.Error, exception: exception);
            ReleaseCapture();
            _requested = false;
            SetLifecycle(RecognitionLifecycleState.Error);
        }
    }

    private void OpenCapture(WindowTarget target)
    {
        var frames = new LatestFrameExchange();
        var signal = new SemaphoreSlim(0, 1);
        var stopping = _stopping = new CancellationTokenSource();
        // A full semaphore already means a wake is pending; the newest frame is taken then.
        void Wake()
        {
            try { signal.Release(); }
            catch (Exception exception) when (exception is SemaphoreFullException or ObjectDisposedException) { }
        }
        _device = D3D11CaptureDevice.Create();
        _item = GraphicsCaptureItemFactory.CreateForWindow(target.Handle);
        var capture = Capture = new WgcCaptureSession(_device, _item, frames, target.Handle, preferBorderlessDesktop: true);
        frames.FramePublished += Wake;
        capture.Start();
        _overlay ??= new RecognitionOverlayWindow();
        _ = Task.Run(() => RunAsync(capture, frames, signal, target, stopping.Token));
        _ = WatchClosedAsync(capture, stopping.Token);
        RuntimeLog.Write(RuntimeLogEvent.CaptureStarted);
    }

    private async Task RunAsync(WgcCaptureSession capture, LatestFrameExchange frames, SemaphoreSlim signal,
        WindowTarget target, CancellationToken stopping)
    {
        Volatile.Write(ref _running, 1);
        try
        {
            while (true)
            {
                await signal.WaitAsync(stopping).ConfigureAwait(false);
                if (!frames.TryTakeLatest(out var frame) || frame is null) continue;
                using (frame)
                {
                    // Signing out, a revoked device or an expired licence stops recognition at
                    // the next frame.
                    if (_authorize() is { Allowed: false } refused)
                    {
                        _dispatcher?.BeginInvoke(() => { Stop(); Refusal = refused; Changed?.Invoke(); });
                        return;
                    }
                    try
                    {
                        Present(Process(frame), target);
                    }
                    catch (Exception exception)
                    {
                        Interlocked.Increment(ref _failed);
                        RuntimeLog.Write(RuntimeLogEvent.RecognitionFailed, RuntimeLogLevel.Warning, exception: exception);
                    }
                    // The page gate paces the capture: slow while it looks for the page title,
                    // fast while items are pending.
                    if (PageGate is { } gate)
                        capture.MinimumFrameInterval = gate.SuggestedMinimumFrameInterval > TimeSpan.FromSeconds(1)
                            ? TimeSpan.FromSeconds(1) : gate.SuggestedMinimumFrameInterval;
                }
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally
        {
            Volatile.Write(ref _running, 0);
            frames.Dispose();
            signal.Dispose();
        }
    }

    private void Present(LabelFrame frame, WindowTarget target)
    {
        var snapshot = WindowOverlayTargetReader.Read(target.Handle, frame.TargetId);
        _dispatcher?.BeginInvoke(() =>
        {
            if (!_requested || _overlay is null) return;
            _overlay.Show(_overlayEnabled ? OverlayLayout.Create(frame, snapshot, OverlayDisplayMode.ProductName, OverlayPriceAppearance.Default) : null);
        });
    }

    /// <summary>When the game window closes, the capture is released and recognition starts again, waiting for the game.</summary>
    private async Task WatchClosedAsync(WgcCaptureSession capture, CancellationToken stopping)
    {
        try { await capture.WaitForTargetClosedAsync(Timeout.InfiniteTimeSpan, stopping); }
        catch (OperationCanceledException) { return; }
        RuntimeLog.Write(RuntimeLogEvent.CaptureRecoveryRequested);
        await _recovery.RecoverAsync(true, () => _requested, ReleaseCapture, OpenAsync);
    }

    private void ReleaseCapture()
    {
        _stopping?.Cancel();
        _stopping = null;
        Capture?.Dispose();
        Capture = null;
        _item?.Dispose();
        _item = null;
        _device?.Dispose();
        _device = null;
        _overlay?.Show(null);
    }

    /// <summary>Clears the labels shown; the next recognized frame draws them again.</summary>
    internal void ClearResults() => _overlay?.Show(null);

    /// <summary>Stops recognition: the user's stop, sign-out or a security-context change.</summary>
    internal void Stop()
    {
        _requested = false;
        _run++;
        _recovery.CancelPending();
        if (Lifecycle == RecognitionLifecycleState.Stopped && Capture is null) return;
        SetLifecycle(RecognitionLifecycleState.Stopping);
        ReleaseCapture();
        RuntimeLog.Write(RuntimeLogEvent.CaptureStopped);
        SetLifecycle(RecognitionLifecycleState.Stopped);
    }

    private void SetLifecycle(RecognitionLifecycleState state)
    {
        Lifecycle = state;
        RuntimeLog.Write(RuntimeLogEvent.RecognitionState, details: new() { ["state"] = state });
        Changed?.Invoke();
    }

    public void Dispose()
    {
        Stop();
        _overlay?.Close();
        _overlay = null;
        PageGate?.Dispose();
        PageGate = null;
    }
}
