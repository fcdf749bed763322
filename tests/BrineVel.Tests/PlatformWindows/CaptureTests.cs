/*
 * Tests the Windows capture helpers. Readback cadence is driven by a fake clock and a geometry
 * counter, and row copying strips surface pitch padding into pooled buffers. The desktop safety
 * checks cover rectangle overlap and containment, including a width that would overflow int when
 * added to left.
 */
using System.Runtime.InteropServices;
using BrineVel.Core;
using BrineVel.Platform.Windows;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.PlatformWindows;

public sealed class CaptureTests
{
    [Fact]
    public void ReadbackCadenceGrantsOncePerIntervalUnlessTheGeometryChanges()
    {
        var time = new FakeTimeProvider();
        var cadence = new CaptureReadbackCadence(time);
        var interval = TimeSpan.FromMilliseconds(150);

        Assert.True(cadence.TryAcquire(interval, 1));
        time.Advance(TimeSpan.FromMilliseconds(100));
        // Only 100 ms have passed since the grant under geometry 1, so this request is refused.
        Assert.False(cadence.TryAcquire(interval, 1));
        // A new geometry value is granted at once even inside the interval, and it restarts the
        // timer at 100 ms.
        Assert.True(cadence.TryAcquire(interval, 2));
        time.Advance(TimeSpan.FromMilliseconds(149));
        Assert.False(cadence.TryAcquire(interval, 2));
        time.Advance(TimeSpan.FromMilliseconds(1));
        // The interval is counted from the last grant at 100 ms, so the request is refused at 249
        // ms and granted at exactly 250 ms.
        Assert.True(cadence.TryAcquire(interval, 2));
        cadence.Reset();
        // Reset clears the last grant, so the next request succeeds without waiting.
        Assert.True(cadence.TryAcquire(interval, 2));
    }

    [Fact]
    public void RowCopyDropsThePitchPaddingIntoAPooledBuffer()
    {
        // Two rows of two pixels, each row padded to 12 bytes as a mapped surface may be.
        byte[] mapped = [1, 2, 3, 4, 5, 6, 7, 8, 99, 99, 99, 99, 9, 10, 11, 12, 13, 14, 15, 16, 99, 99, 99, 99];
        using var pool = new FrameBufferPool(1);
        // Pinning keeps the array at a fixed address while its pointer is read as mapped memory;
        // the finally block releases the pin.
        var handle = GCHandle.Alloc(mapped, GCHandleType.Pinned);
        try
        {
            var source = handle.AddrOfPinnedObject();
            using (var first = BgraFrameCopy.CopyMappedRows(source, 12, 2, 2, out _, pool))
            {
                // Each 12-byte row keeps its 8 pixel bytes and drops its four 99 padding bytes,
                // which leaves the bytes 1..16.
                Assert.Equal(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray(), first.Memory.ToArray());
            }
            using var second = BgraFrameCopy.CopyMappedRows(source, 12, 2, 2, out _, pool);
            // Disposing the first copy returned its buffer to the single-slot pool, so the second
            // copy reuses it.
            Assert.Equal(1, pool.Statistics.Reuses);
            // A pitch of 7 is shorter than the 8 bytes of a two-pixel row, so the copy is
            // rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => BgraFrameCopy.CopyMappedRows(source, 7, 2, 2, out _, pool));
        }
        finally
        {
            handle.Free();
        }
    }

    [Theory]
    [InlineData(100, 0, 50, 50, false)]   // touches the right edge only
    [InlineData(99, 0, 50, 50, true)]
    [InlineData(0, 100, 50, 50, false)]   // touches the bottom edge only
    [InlineData(-50, -50, 51, 51, true)]
    public void DesktopOcclusionCountsOnlyRealOverlap(int left, int top, int width, int height, bool expected)
    {
        var target = new WindowRect(0, 0, 100, 100);
        // WindowRect takes left, top, width and height, with right and bottom exclusive; a
        // rectangle starting at 99 shares one column with the target, one starting at 100 shares
        // none.
        Assert.Equal(expected, DesktopCaptureSafety.Intersects(target, new WindowRect(left, top, width, height)));
    }

    [Fact]
    public void DesktopOutputMustHoldTheWholeWindowWithoutOverflow()
    {
        var output = new WindowRect(1920, 0, 1920, 1080);
        Assert.True(DesktopCaptureSafety.Contains(output, new WindowRect(1920, 0, 1920, 1080)));
        Assert.False(DesktopCaptureSafety.Contains(output, new WindowRect(1900, 0, 1280, 720)));
        // Left 2000 plus int.MaxValue would wrap around, and the check must still report that the
        // window is not contained.
        Assert.False(DesktopCaptureSafety.Contains(output, new WindowRect(2000, 0, int.MaxValue, 720)));
    }
}
