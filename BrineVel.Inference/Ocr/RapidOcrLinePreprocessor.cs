/*
 * Resizes one BGRA text-line crop to a height of 48 and writes it into a planar float tensor that
 * is zero-filled to the right. Before resizing, the alpha channel is dropped. The tensor width
 * comes from an aspect ratio of at least 6.667 and is never below 320. The real content width is
 * returned next to the tensor, because the columns to its right stay zero.
 */
using BrineVel.Inference.Preprocessing;
using OpenCvSharp;

namespace BrineVel.Inference.Ocr;

/// <summary>RapidOCR PP-OCR recognition tensor plus the resized line width needed by CTC decoding.</summary>
public sealed record OcrLineTensor(ImageTensor Tensor, int ResizedWidth);

/// <summary>RapidOCR-compatible resize and normalization for cropped text lines.</summary>
public static class RapidOcrLinePreprocessor
{
    private const int NetworkInputHeight = 48;
    private const int MinimumInputWidth = 320;

    /// <summary>Converts one BGRA text-line crop without single-line batch-composition semantics.</summary>
    public static OcrLineTensor Prepare(ReadOnlySpan<byte> bgra, int width, int height, int stride) =>
        Prepare(bgra, width, height, stride, Math.Max(6.666666666666667, width / (double)height));

    internal static OcrLineTensor Prepare(ReadOnlySpan<byte> bgra, int width, int height, int stride, double maximumAspectRatio)
    {
        // Inside checked, an overflowing stride * height or width * 4 throws OverflowException
        // instead of wrapping.
        if (checked(width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * height))
        {
            throw new ArgumentException("OCR 行图像 BGRA 缓冲区无效。", nameof(bgra));
        }
        var sourceRatio = width / (double)height;
        var widthHeightRatio = Math.Max(Math.Max(6.666666666666667, sourceRatio), maximumAspectRatio);
        // Example: a 100x20 crop has ratio 5, so widthHeightRatio = 6.667, maximumWidth = max(320,
        // 320) = 320, and resizedWidth = min(320, ceil(240)) = 240.
        var maximumWidth = Math.Max(MinimumInputWidth, (int)(NetworkInputHeight * widthHeightRatio));
        var resizedWidth = Math.Min(maximumWidth, (int)Math.Ceiling(NetworkInputHeight * sourceRatio));
        // The array starts all zeros, so columns from resizedWidth up to maximumWidth stay 0 in
        // every channel.
        var data = new float[checked(maximumWidth * NetworkInputHeight * 3)];
        int channelStride = NetworkInputHeight * maximumWidth;
        var bgraCopy = bgra.Slice(0, checked(stride * height)).ToArray();
        using var source = Mat.FromPixelData(height, width, MatType.CV_8UC4, bgraCopy, stride);
        using var bgr = new Mat();
        Cv2.CvtColor(source, bgr, ColorConversionCodes.BGRA2BGR);
        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new Size(resizedWidth, NetworkInputHeight), 0, 0, InterpolationFlags.Linear);
        resized.GetArray(out Vec3b[] pixels);
        for (int y = 0; y < NetworkInputHeight; y++)
        {
            for (int x = 0; x < resizedWidth; x++)
            {
                Vec3b pixel = pixels[y * resizedWidth + x];
                int index = y * maximumWidth + x;
                // Each byte maps linearly from 0..255 to -1..1, and plane 0 takes Item0, the first
                // BGR component, so channel order stays B, G, R.
                data[index] = (pixel.Item0 / 255f - 0.5f) / 0.5f;
                data[channelStride + index] = (pixel.Item1 / 255f - 0.5f) / 0.5f;
                data[2 * channelStride + index] = (pixel.Item2 / 255f - 0.5f) / 0.5f;
            }
        }
        return new(new ImageTensor(data, 1, 3, NetworkInputHeight, maximumWidth), resizedWidth);
    }
}
