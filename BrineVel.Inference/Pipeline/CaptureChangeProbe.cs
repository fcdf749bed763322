/*
 * Reports whether a frame differs from the one passed on the previous call, through any change in
 * its geometry tuple or any sampled channel moving by more than 8. Each call overwrites the stored
 * geometry and samples, so it always compares against the immediately preceding frame.
 */
namespace BrineVel.Inference.Pipeline;

using BrineVel.Core;

/// <summary>
/// Detects source changes without retaining full-resolution pixel samples.
/// </summary>
internal sealed class CaptureChangeProbe
{
    private (TargetId Target, int Width, int Height, int Stride, uint Dpi, string Monitor, long Revision)? lastGeometry;
    /// <summary>
    /// Holds 18 rows by 32 columns of 3 channel bytes. The first call still reports a change
    /// because lastGeometry starts null.
    /// </summary>
    private readonly byte[] lastSamples = new byte[18 * 32 * 3];

    internal bool HasChanged(CapturedFrame frame)
    {
        var geometry = (frame.TargetId, frame.Width, frame.Height, frame.Stride, frame.Dpi, frame.MonitorId, frame.CaptureGeometryRevision);
        bool changed = this.lastGeometry is not { } previous
            || previous.Target != geometry.TargetId
            || previous.Width != geometry.Width
            || previous.Height != geometry.Height
            || previous.Stride != geometry.Stride
            || previous.Dpi != geometry.Dpi
            || previous.Monitor != geometry.MonitorId
            || previous.Revision != geometry.CaptureGeometryRevision;
        this.lastGeometry = geometry;
        var pixels = frame.Pixels.Span;
        int sample = 0;
        for (int i = 0; i < 18; i++)
        {
            for (int j = 0; j < 32; j++)
            {
                int y = (int)((long)i * (frame.Height - 1) / 17);
                // Spreads columns evenly from 0 to Width-1; for Width 1920, x = j*1919/31.
                int x = (int)((long)j * (frame.Width - 1) / 31);
                int offset = (y * frame.Stride) + (x * 4);
                for (int channel = 0; channel < 3; channel++)
                {
                    byte value = pixels[offset + channel];
                    changed |= Math.Abs(value - this.lastSamples[sample]) > 8;
                    this.lastSamples[sample++] = value;
                }
            }
        }
        return changed;
    }
}
