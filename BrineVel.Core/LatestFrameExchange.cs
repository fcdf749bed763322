/*
 * Passes frames from a capture side to a consumer through a single slot that keeps only the newest
 * frame. Publish replaces any waiting frame, disposing the older one and counting it as a drop.
 * TryTakeLatest hands the waiting frame to the caller. After Stop, incoming frames are disposed at
 * once. All counters and the slot are read and written only under _gate.
 */
using System;

namespace BrineVel.Core;

public sealed class LatestFrameExchange : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// The exchange owns this frame until TryTakeLatest returns it; from then on the caller owns
    /// it.
    /// </summary>
    private CapturedFrame? _pendingFrame;
    private long _publishedFrameCount;
    private long _consumedFrameCount;
    private long _dropFrameCount;
    /// <summary>
    /// Set to 1 by Stop and never reset.
    /// </summary>
    private int _stopped;
    public event Action? FramePublished;
    public void Publish(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        lock (_gate)
        {
            // A stopped exchange disposes the incoming frame and returns without raising
            // FramePublished.
            if (_stopped != 0)
            {
                frame.Dispose();
                _dropFrameCount++;
                return;
            }

            var replacedFrame = _pendingFrame;
            _pendingFrame = frame;
            // Publishing A then B before any take disposes A, leaving published 2 and dropped 1.
            if (replacedFrame is not null)
            {
                replacedFrame.Dispose();
                _dropFrameCount++;
            }

            _publishedFrameCount++;
        }

        // Raised after the lock is released, so another thread may already have taken or replaced
        // the frame by the time a handler runs.
        FramePublished?.Invoke();
    }

    public bool TryTakeLatest(out CapturedFrame? frame)
    {
        lock (_gate)
        {
            frame = _pendingFrame;
            _pendingFrame = null;
            if (frame is null)
            {
                return false;
            }

            // Only successful takes are counted.
            _consumedFrameCount++;
            return true;
        }
    }

    public T InspectLatest<T>(Func<CapturedFrame?, T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);

        lock (_gate)
        {
            // The observer runs while the lock is held, and the frame stays owned by the exchange.
            return observer(_pendingFrame);
        }
    }

    public LatestFrameStatistics Statistics
    {
        get
        {
            lock (_gate)
            {
                return new(
                    _publishedFrameCount,
                    _consumedFrameCount,
                    _dropFrameCount,
                    _pendingFrame is not null,
                    _stopped != 0);
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Repeated Stop calls do nothing.
            if (_stopped != 0)
            {
                return;
            }

            _stopped = 1;
            DisposePendingFrameUnsafely();
        }
    }

    /// <summary>
    /// Unlike Stop, this leaves later Publish calls accepted.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            DisposePendingFrameUnsafely();
        }
    }

    public void Dispose()
    {
        Stop();
        FramePublished = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The caller must already hold _gate; a discarded frame counts as a drop.
    /// </summary>
    private void DisposePendingFrameUnsafely()
    {
        var pendingFrame = _pendingFrame;
        _pendingFrame = null;
        if (pendingFrame is not null)
        {
            pendingFrame.Dispose();
            _dropFrameCount++;
        }
    }
}
