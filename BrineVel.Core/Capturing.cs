/*
 * Holds captured window frames whose pixels are packed at four bytes per pixel with no row
 * padding, shared by reference-counted frame copies, and optionally taken from a pool of
 * same-length buffers. Pixel data is written through a FrameBufferWriter, sealed into an
 * OwnedFrameBuffer, and handed to a CapturedFrame. The frame wraps the buffer in a shared
 * reference count, so copies made by Retain can outlive the original. The last release disposes
 * the buffer, and a pooled buffer goes back to its pool only if the pool's generation and length
 * still match. A small state machine tracks the capture lifecycle, and a geometry snapshot checks
 * whether a frame still fits the current viewport, target size, DPI and monitor.
 */
namespace BrineVel.Core;

public readonly record struct WindowRect(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Only the size is checked; Left and Top may be any value, including negative.
    /// </summary>
    public void EnsureValid()
    {
        if (Width <= 0 || Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Width));
        }
    }
}

public sealed class CapturedFrame : IDisposable
{
    private SharedPixels? _pixels;

    /// <summary>
    /// Copies the caller's memory into a new unpooled buffer, so the caller keeps its source; empty
    /// input throws before any other check.
    /// </summary>
    public CapturedFrame(FrameId frameId, DateTimeOffset timestamp, TargetId targetId, int width, int height, int stride, CapturePixelFormat pixelFormat, ReadOnlyMemory<byte> pixels, WindowRect targetRect, uint dpi, string monitorId)
        : this(frameId, timestamp, targetId, width, height, stride, pixelFormat, OwnCopiedPixels(pixels), targetRect, dpi, monitorId)
    {
    }

    /// <summary>
    /// Takes ownership of pixels: if any check fails, the buffer is disposed before rethrowing, so
    /// the caller must not dispose it again.
    /// </summary>
    public CapturedFrame(FrameId frameId, DateTimeOffset timestamp, TargetId targetId, int width, int height, int stride, CapturePixelFormat pixelFormat, OwnedFrameBuffer pixels, WindowRect targetRect, uint dpi, string monitorId)
    {
        try
        {
            // Example: width 100 and height 50 require stride 400 and a buffer of exactly 20000
            // bytes.
            if (width <= 0 || height <= 0 || stride != width * 4 || pixels.Length != stride * height)
            {
                throw new ArgumentException("BGRA8 缓冲区必须连续紧凑。");
            }

            targetRect.EnsureValid();
            if (dpi == 0 || string.IsNullOrWhiteSpace(monitorId))
            {
                throw new ArgumentException("DPI 和显示器标识不能为空。");
            }

            // Starts the shared count at 1, which is this frame's own reference.
            _pixels = new SharedPixels(pixels);
            FrameId = frameId;
            Timestamp = timestamp;
            TargetId = targetId;
            Width = width;
            Height = height;
            Stride = stride;
            PixelFormat = pixelFormat;
            TargetRect = targetRect;
            Dpi = dpi;
            MonitorId = monitorId;
        }
        catch
        {
            pixels.Dispose();
            throw;
        }
    }

    public FrameId FrameId { get; }
    public DateTimeOffset Timestamp { get; }
    public TargetId TargetId { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public CapturePixelFormat PixelFormat { get; }
    /// <summary>
    /// Defaults to 0, and CaptureGeometrySnapshot.Matches requires a positive revision, so a frame
    /// not stamped through RetainWithGeometryRevision never matches.
    /// </summary>
    public long CaptureGeometryRevision { get; init; }
    /// <summary>
    /// After Dispose this yields empty memory instead of throwing.
    /// </summary>
    public ReadOnlyMemory<byte> Pixels => _pixels?.Memory ?? ReadOnlyMemory<byte>.Empty;
    public WindowRect TargetRect { get; }
    public uint Dpi { get; }
    public string MonitorId { get; }
    public void Dispose()
    {
        // The exchange makes Dispose idempotent, so only the first call gives up this frame's one
        // reference.
        Interlocked.Exchange(ref _pixels, null)?.Release();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns a new frame sharing the same pixels with the count raised by one; each returned
    /// frame must be disposed on its own.
    /// </summary>
    public CapturedFrame Retain()
    {
        var pixels = Volatile.Read(ref _pixels) ?? throw new ObjectDisposedException(nameof(CapturedFrame));
        pixels.Retain();
        return new CapturedFrame(this, pixels);
    }

    /// <summary>
    /// Same as Retain but stamps the copy with a revision; the source frame keeps its own revision.
    /// </summary>
    public CapturedFrame RetainWithGeometryRevision(long revision)
    {
        var pixels = Volatile.Read(ref _pixels) ?? throw new ObjectDisposedException(nameof(CapturedFrame));
        pixels.Retain();
        return new CapturedFrame(this, pixels)
        {
            CaptureGeometryRevision = revision
        };
    }

    /// <summary>
    /// Skips validation because the source already passed it; the caller has already incremented
    /// the count for this copy.
    /// </summary>
    private CapturedFrame(CapturedFrame source, SharedPixels pixels)
    {
        _pixels = pixels;
        FrameId = source.FrameId;
        Timestamp = source.Timestamp;
        TargetId = source.TargetId;
        Width = source.Width;
        Height = source.Height;
        Stride = source.Stride;
        PixelFormat = source.PixelFormat;
        TargetRect = source.TargetRect;
        Dpi = source.Dpi;
        MonitorId = source.MonitorId;
        CaptureGeometryRevision = source.CaptureGeometryRevision;
    }

    /// <summary>
    /// If the copy throws, the using statement disposes the unsealed buffer; after Seal, disposing
    /// the writer does nothing because ownership has moved.
    /// </summary>
    private static OwnedFrameBuffer OwnCopiedPixels(ReadOnlyMemory<byte> pixels)
    {
        if (pixels.IsEmpty)
        {
            throw new ArgumentException("拒绝空帧或无效 BGRA8 缓冲区。", nameof(pixels));
        }

        using var writer = FrameBufferWriter.Allocate(pixels.Length);
        pixels.Span.CopyTo(writer.WritableSpan);
        return writer.Seal();
    }

    private sealed class SharedPixels
    {
        private OwnedFrameBuffer? _buffer;
        private int _references;

        public SharedPixels(OwnedFrameBuffer buffer)
        {
            _buffer = buffer;
            _references = 1;
        }

        internal ReadOnlyMemory<byte> Memory => _buffer!.Memory;

        internal void Retain()
        {
            // Compare-and-swap loop that increments only while the count is positive, so a
            // released buffer cannot be revived. Example: count 1 and a concurrent Release drops
            // it to 0, the swap fails, witness is 0, the loop exits and this throws.
            var snapshot = Volatile.Read(ref _references);
            while (snapshot > 0)
            {
                var witness = Interlocked.CompareExchange(ref _references, snapshot + 1, snapshot);
                if (witness == snapshot)
                {
                    return;
                }
                snapshot = witness;
            }
            throw new ObjectDisposedException(nameof(CapturedFrame));
        }

        internal void Release()
        {
            // The thread that takes the count to zero disposes the buffer; disposing a pooled
            // buffer returns it to its pool.
            if (Interlocked.Decrement(ref _references) == 0)
            {
                _buffer!.Dispose();
            }
        }
    }
}

/// <summary>
/// Start is accepted from Idle, Paused or TargetClosed, so after DeviceLost a Stop is needed first;
/// TargetClosed, DeviceLost and Stop apply unconditionally.
/// </summary>
public sealed class CaptureStateMachine
{
    public CaptureState State { get; private set; }
    public bool Start() => TransitionToIf(CaptureState.Selecting, CaptureState.Idle, CaptureState.Paused, CaptureState.TargetClosed);
    public bool TargetSelected() => TransitionToIf(CaptureState.Capturing, CaptureState.Selecting);
    public bool Pause() => TransitionToIf(CaptureState.Paused, CaptureState.Capturing);
    public void TargetClosed() => State = CaptureState.TargetClosed;
    public void DeviceLost() => State = CaptureState.DeviceLost;
    public void Stop() => State = CaptureState.Idle;

    /// <summary>
    /// On a disallowed state this returns false and leaves State unchanged.
    /// </summary>
    private bool TransitionToIf(CaptureState target, params CaptureState[] allowed)
    {
        if (!allowed.Contains(State)) return false;
        State = target;
        return true;
    }
}

public sealed record CaptureGeometrySnapshot(long Revision, int Width, int Height, int TargetWidth, int TargetHeight, uint TargetDpi, string MonitorId)
{
    /// <summary>
    /// The viewport doubles are compared exactly to integers, so a fractional size such as 800.5
    /// never matches.
    /// </summary>
    public bool Matches(long frameRevision, double viewportWidth, double viewportHeight, int targetWidth, int targetHeight, uint targetDpi, string monitorId)
        => Revision > 0 && frameRevision == Revision && viewportWidth == Width && viewportHeight == Height && targetWidth == TargetWidth && targetHeight == TargetHeight && targetDpi == TargetDpi && monitorId == MonitorId;
}

public readonly record struct FrameBufferPoolStatistics(long Allocations, long Reuses, int Outstanding, long RetainedBytes);

/// <summary>
/// Keeps buffers of a single length at a time; asking for a different length discards what is
/// retained.
/// </summary>
public sealed class FrameBufferPool : IDisposable
{
    private readonly object _mutex = new();
    private readonly Stack<byte[]> _buffers = new();
    private readonly int _maximumRetained;
    private int _bufferLength;
    private int _outstanding;
    private long _generation;
    private long _allocations;
    private long _reuses;
    private bool _disposed;

    public FrameBufferPool(int maximumRetainedBuffers = 3)
    {
        // Retention is limited to between 1 and 8 buffers.
        if (maximumRetainedBuffers is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(maximumRetainedBuffers));
        _maximumRetained = maximumRetainedBuffers;
    }
    public FrameBufferWriter Rent(int length)
    {
        if (length <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length));
        }
        lock (_mutex)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A length change clears the stack and bumps the generation, so buffers of the old
            // size that are still rented are dropped when they come back.
            if (_bufferLength != length)
            {
                ClearUnlocked();
                _bufferLength = length;
            }
            byte[] buffer;
            if (_buffers.TryPop(out var retained))
            {
                buffer = retained;
                _reuses++;
            }
            else
            {
                // Contents are arbitrary here, and a reused buffer still holds the previous frame,
                // so writers must overwrite every byte.
                buffer = GC.AllocateUninitializedArray<byte>(length);
                _allocations++;
            }
            _outstanding++;
            // Stamps the current generation, which Return compares later.
            return new FrameBufferWriter(new OwnedFrameBuffer(buffer, this, _generation));
        }
    }

    internal void Return(byte[] buffer, long generation)
    {
        lock (_mutex)
        {
            _outstanding--;
            // The outstanding count drops even when the buffer is not kept; stale, mismatched or
            // excess buffers are left to the garbage collector.
            if (!_disposed && generation == _generation && buffer.Length == _bufferLength && _buffers.Count < _maximumRetained) _buffers.Push(buffer);
        }
    }

    public void Clear()
    {
        lock (_mutex) ClearUnlocked();
    }

    private void ClearUnlocked()
    {
        _buffers.Clear();
        _bufferLength = 0;
        // Bumping the generation invalidates every buffer rented before this point.
        _generation++;
    }

    public FrameBufferPoolStatistics Statistics
    {
        get
        {
            lock (_mutex)
            {
                // Example: three retained buffers of 1920×1080×4 = 8294400 bytes report 24883200
                // retained bytes.
                return new FrameBufferPoolStatistics(_allocations, _reuses, _outstanding, (long)_buffers.Count * _bufferLength);
            }
        }
    }
    /// <summary>
    /// Buffers still rented stay usable; when they come back they only decrement the outstanding
    /// count.
    /// </summary>
    public void Dispose()
    {
        lock (_mutex)
        {
            _disposed = true;
            ClearUnlocked();
        }
        GC.SuppressFinalize(this);
    }
}

public sealed class OwnedFrameBuffer : IDisposable
{
    private byte[]? _buffer;
    private readonly FrameBufferPool? _pool;
    private readonly long _generation;

    /// <summary>
    /// Unpooled buffer: with no pool, Dispose simply drops the array.
    /// </summary>
    internal OwnedFrameBuffer(int length) { _buffer = GC.AllocateUninitializedArray<byte>(length); }
    internal OwnedFrameBuffer(byte[] buffer, FrameBufferPool pool, long generation)
    {
        _buffer = buffer;
        _pool = pool;
        _generation = generation;
    }

    public int Length => _buffer?.Length ?? 0;
    public ReadOnlyMemory<byte> Memory => _buffer is null ? ReadOnlyMemory<byte>.Empty : _buffer;
    /// <summary>
    /// Writes go straight into the array that Memory exposes.
    /// </summary>
    internal Span<byte> WritableSpan => _buffer ?? throw new ObjectDisposedException(nameof(OwnedFrameBuffer));
    public void Dispose()
    {
        // The exchange ensures each buffer is returned at most once, even on repeated or
        // concurrent Dispose.
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null) _pool?.Return(buffer, _generation);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Holds a buffer until Seal; disposing an unsealed writer disposes the buffer, which returns a
/// pooled one.
/// </summary>
public sealed class FrameBufferWriter : IDisposable
{
    private OwnedFrameBuffer? _owner;

    private FrameBufferWriter(int length) { _owner = new OwnedFrameBuffer(length); }
    internal FrameBufferWriter(OwnedFrameBuffer owner) { _owner = owner; }
    public static FrameBufferWriter Allocate(int length)
    {
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));
        return new FrameBufferWriter(length);
    }
    public Span<byte> WritableSpan => (_owner ?? throw new InvalidOperationException("Buffer ownership has already been transferred.")).WritableSpan;
    /// <summary>
    /// Seal hands over ownership once; a second Seal, or WritableSpan after Seal, throws.
    /// </summary>
    public OwnedFrameBuffer Seal() => _owner is null ? throw new InvalidOperationException("Buffer ownership has already been transferred.") : Detach();
    private OwnedFrameBuffer Detach()
    {
        var owner = _owner!;
        _owner = null;
        return owner;
    }
    public void Dispose()
    {
        _owner?.Dispose();
        _owner = null;
    }
}

public readonly record struct LatestFrameStatistics(long Published, long Consumed, long Dropped, bool HasFrame, bool IsStopped);
