using WgcFramePool = Windows.Graphics.Capture.Direct3D11CaptureFramePool;
using WgcSession = Windows.Graphics.Capture.GraphicsCaptureSession;
using WindowsDxFormat = Windows.Graphics.DirectX.DirectXPixelFormat;

namespace BrineVel.Platform.Windows;

public sealed partial class WgcCaptureSession
{
    /// <summary>
    /// Starts desktop duplication when it is preferred and has not failed, else window capture.
    /// A running session is left as it is.
    /// </summary>
    public void Start()
    {
        lock (_lifecycleSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Start(1);
        }
    }

    /// <summary>
    /// desktopAttempts 0 goes straight to window capture, as the fallback from the desktop does.
    /// Called under _lifecycleSync.
    /// </summary>
    private void Start(int desktopAttempts)
    {
        lock (_sync)
        {
            if (_isRunning) return;
            // StopCore cancels the waits' targets; a restarted capture gets fresh ones.
            if (_frameTarget.Task.IsCompleted) _frameTarget = NewCompletionSource();
            if (_copyTarget.Task.IsCompleted) _copyTarget = NewCompletionSource();
        }
        _readbackCadence.Reset();
        if (desktopAttempts > 0 && _preferDesktop && !_desktopFailed && _targetWindow != IntPtr.Zero)
        {
            try
            {
                var lease = SharedDesktopCapture.Acquire(_targetWindow, () => MinimumFrameInterval, OnDesktopFrame, FallBackFromDesktop);
                lock (_sync) { _desktop = lease; _isRunning = true; }
                _stopwatch.Start();
                return;
            }
            catch (Exception exception)
            {
                _desktopFailed = true;
                DesktopFallbackReason = exception.Message;
            }
        }

        WgcFramePool? framePool = null;
        WgcSession? session = null;
        try
        {
            framePool = WgcFramePool.CreateFreeThreaded(_device.WinRtDevice, WindowsDxFormat.B8G8R8A8UIntNormalized, BufferCount, _poolSize);
            framePool.FrameArrived += OnFrameArrived;
            session = _createSession(framePool, _itemHandle.Item);
            WgcBorderlessCapture.TryConfigure(session);
            // Published before StartCapture, so the first frame already finds its pool current.
            lock (_sync) { _framePool = framePool; _session = session; _isRunning = true; }
            _stopwatch.Start();
            _startCapture(session);
            Interlocked.Increment(ref _startCaptureSuccesses);
        }
        catch (Exception exception)
        {
            lock (_sync) { _isRunning = false; _framePool = null; _session = null; }
            _stopwatch.Stop();
            var createdPool = framePool;
            if (createdPool is not null) TryCleanup(() => createdPool.FrameArrived -= OnFrameArrived, exception, "FrameArrived unsubscribe");
            if (session is not null) TryCleanup(session.Dispose, exception, "GraphicsCaptureSession.Dispose");
            if (createdPool is not null) TryCleanup(createdPool.Dispose, exception, "Direct3D11CaptureFramePool.Dispose");
            throw;
        }

        // The notice is raised once per session, when window capture replaces a preferred desktop
        // capture.
        if (_preferDesktop && _desktopFailed && !_fallbackNotified)
        {
            _fallbackNotified = true;
            NotifyFallback();
        }
    }
}
