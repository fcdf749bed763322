using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;

internal static class BgraCropper
{
    /// <summary>
    /// Copies the box, grown by padding on every side, into a tightly packed image cut at Region.
    /// </summary>
    internal static BgraImage Copy(byte[] pixels, int width, int height, int stride, DetectionBounds bounds, int padding)
    {
        var (left, top, right, bottom) = Region(bounds, width, height, padding);
        int cropStride = (right - left) * 4;
        var crop = new byte[cropStride * (bottom - top)];
        for (int y = top; y < bottom; y++)
            Buffer.BlockCopy(pixels, y * stride + left * 4, crop, (y - top) * cropStride, cropStride);
        return new BgraImage(crop, right - left, bottom - top, cropStride);
    }

    /// <summary>
    /// The pixel region of the box grown by padding: edges floored/ceiled and clamped to the
    /// source, so an empty box still yields one pixel. RecognitionInputCache.PixelsMatch compares
    /// a crop against the same region.
    /// </summary>
    internal static (int Left, int Top, int Right, int Bottom) Region(DetectionBounds bounds, int width, int height, int padding)
    {
        int left = Math.Clamp((int)Math.Floor(bounds.Left) - padding, 0, width - 1);
        int top = Math.Clamp((int)Math.Floor(bounds.Top) - padding, 0, height - 1);
        int right = Math.Clamp((int)Math.Ceiling(bounds.Right) + padding, left + 1, width);
        int bottom = Math.Clamp((int)Math.Ceiling(bounds.Bottom) + padding, top + 1, height);
        return (left, top, right, bottom);
    }
}
