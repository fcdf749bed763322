using BrineVel.Inference.Ocr;
using OpenCvSharp;

namespace BrineVel.Inference.Preprocessing;

/// <summary>BGRA8 surface checks and copies shared by the OCR preprocessors.</summary>
public static class OcrImageGeometry
{
    public static void ValidateBgraSurface(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // stride may exceed width × 4 for padded rows. checked makes an overflowing product throw
        // OverflowException rather than pass.
        if (checked(width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * height))
            throw new ArgumentException("OCR 图像 BGRA 缓冲区无效。", nameof(bgra));
    }

    public static void Validate(byte[] bgra, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        ValidateBgraSurface(bgra, width, height, stride);
    }

    /// <summary>Copies a CV_8UC4 Mat into a tightly packed buffer (stride = width × 4).</summary>
    public static OcrImageBuffer FromBgraMat(Mat image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Type() != MatType.CV_8UC4)
            throw new ArgumentException("OCR 图像必须是 BGRA8。", nameof(image));
        var stride = image.Width * 4;
        var bytes = new byte[checked(stride * image.Height)];
        // Clone yields a continuous Mat. That lets the single Marshal.Copy of width × 4 × height
        // bytes read the rows without gaps, even when the source is a submatrix.
        using var packed = image.Clone();
        System.Runtime.InteropServices.Marshal.Copy(packed.Data, bytes, 0, bytes.Length);
        return new OcrImageBuffer(bytes, image.Width, image.Height, stride);
    }

    public static OcrImageBuffer Rotate180(OcrImageBuffer image)
    {
        Validate(image.Bgra, image.Width, image.Height, image.Stride);
        // The buffer is wrapped without copying. The result is repacked, so the output stride is
        // width × 4 even when the input stride is larger.
        using var source = Mat.FromPixelData(image.Height, image.Width, MatType.CV_8UC4, image.Bgra, image.Stride);
        using var rotated = new Mat();
        Cv2.Rotate(source, rotated, RotateFlags.Rotate180);
        return FromBgraMat(rotated);
    }
}
