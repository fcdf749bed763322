/*
 * Holds an immutable snapshot of one capture's frame counters, timings and failure details. Core
 * values are positional, while the GPU readback, throttling and buffer-pool figures are init-only
 * and are set with an object initializer.
 */
using BrineVel.Core;

namespace BrineVel.Platform.Windows;

public sealed record WgcCaptureStatistics(
    DateTimeOffset? FirstFrameAt,
    int Width,
    int Height,
    long ReceivedFrames,
    long DroppedFrames,
    int FramePoolRebuilds,
    bool StagingCopyVerified,
    bool TargetClosed,
    TimeSpan Elapsed,
    long CopiedFrames,
    double RowCopyP50Milliseconds,
    double RowCopyP95Milliseconds,
    long StartCaptureSuccesses,
    long FrameArrivedEntries,
    long TryGetNextFrameNulls,
    long CallbackExceptions,
    Exception? LastCallbackException,
    long TargetClosedCount,
    int DeviceRemovedReason)
{
    /// <summary>
    /// Left at zero unless whoever builds the snapshot sets it in the initializer.
    /// </summary>
    public double GpuReadbackP50Milliseconds { get; init; }
    public double GpuReadbackP95Milliseconds { get; init; }
    public double LastGpuSubmitMilliseconds { get; init; }
    public double LastGpuMapMilliseconds { get; init; }
    public long ThrottledFrames { get; init; }
    public long StagingAllocations { get; init; }
    public FrameBufferPoolStatistics FrameBuffers { get; init; }
}
