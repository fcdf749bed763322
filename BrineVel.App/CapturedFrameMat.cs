using System.Runtime.InteropServices;
using BrineVel.Core;
using OpenCvSharp;

namespace BrineVel.App;

/// <summary>
/// Wraps a retained BGRA frame as a 4-channel Mat without copying and owns the frame: disposing
/// releases the Mat, the pin and the frame's share of the pixels.
/// </summary>
internal sealed class CapturedFrameMat : IDisposable
{
    private readonly CapturedFrame frame;
    private GCHandle pin;

    internal Mat Image { get; }

    internal CapturedFrameMat(CapturedFrame frame)
    {
        this.frame = frame;
        // Array-backed pixels are pinned in place, as in MapFooterDetector; other memory is copied
        // once into an array first.
        var segment = MemoryMarshal.TryGetArray(frame.Pixels, out var pixels) ? pixels : new ArraySegment<byte>(frame.Pixels.ToArray());
        pin = GCHandle.Alloc(segment.Array, GCHandleType.Pinned);
        Image = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC4, pin.AddrOfPinnedObject() + segment.Offset, frame.Stride);
    }

    public void Dispose()
    {
        Image.Dispose();
        if (pin.IsAllocated) pin.Free();
        frame.Dispose();
    }
}
