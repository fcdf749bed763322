using OpenCvSharp;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Preprocessing;

/// <summary>Maps detector-input coordinates back to the source frame.</summary>
public sealed record LetterboxTransform(float Scale, float PaddingLeft, float PaddingTop, int SourceWidth, int SourceHeight)
{
    /// <summary>
    /// Padding is removed first and then the scale is undone. Example: scale 1/3, PaddingTop 12, y
    /// = 372 gives (372 − 12) × 3 = 1080, which is clamped to SourceHeight.
    /// </summary>
    public DetectionBounds ToSource(DetectionBounds bounds) => new(
        Math.Clamp((bounds.Left - PaddingLeft) / Scale, 0, SourceWidth),
        Math.Clamp((bounds.Top - PaddingTop) / Scale, 0, SourceHeight),
        Math.Clamp((bounds.Right - PaddingLeft) / Scale, 0, SourceWidth),
        Math.Clamp((bounds.Bottom - PaddingTop) / Scale, 0, SourceHeight));
}

public sealed record LetterboxedImageTensor(ImageTensor Tensor, LetterboxTransform Transform);

public static class BgraTensorPreprocessor
{
    /// <summary>
    /// YOLO auto-letterbox: the frame is scaled to fit size × size, centred, padded with grey 114 to
    /// width = size and height rounded up to a multiple of 32, then turned into RGB NCHW 0..1.
    /// </summary>
    public static LetterboxedImageTensor Letterbox(ReadOnlyMemory<byte> bgra, int width, int height, int stride, int size)
    {
        // checked turns an overflowing width × 4 or stride × height into OverflowException.
        // Without it the product could wrap and pass. A size that is a multiple of 32 keeps the
        // padded width aligned.
        if (checked(width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < stride * height) || size <= 0 || size % 32 != 0)
            throw new ArgumentException("检测输入 BGRA 缓冲区或尺寸无效。", nameof(bgra));
        // Example: 1920×1080 at size 640 gives scale 1/3, a resized image of 640×360, inputHeight
        // 384, paddingTop 12 and paddingLeft 0.
        var scale = Math.Min(size / (float)width, size / (float)height);
        var resizedWidth = Math.Max(1, (int)Math.Round(width * scale));
        var resizedHeight = Math.Max(1, (int)Math.Round(height * scale));
        var inputHeight = (resizedHeight + 31) / 32 * 32;
        // Integer halving puts any odd pixel of padding on the right or bottom, through the
        // subtraction in the border call.
        var paddingLeft = (size - resizedWidth) / 2;
        var paddingTop = (inputHeight - resizedHeight) / 2;

        var bytes = BgraMemory.GetArray(bgra, checked(stride * height));
        using var source = Mat.FromPixelData(height, width, MatType.CV_8UC4, bytes, stride);
        using var rgb = new Mat();
        // Dropping alpha here is what makes the later Vec3b read valid, and it makes Item0 red.
        Cv2.CvtColor(source, rgb, ColorConversionCodes.BGRA2RGB);
        using var resized = new Mat();
        Cv2.Resize(rgb, resized, new Size(resizedWidth, resizedHeight), 0, 0, InterpolationFlags.Linear);
        using var padded = new Mat();
        Cv2.CopyMakeBorder(resized, padded, paddingTop, inputHeight - resizedHeight - paddingTop,
            paddingLeft, size - resizedWidth - paddingLeft, BorderTypes.Constant, new Scalar(114, 114, 114));
        padded.GetArray(out Vec3b[] pixels);
        var plane = inputHeight * size;
        var data = new float[3 * plane];
        // Converts interleaved HWC pixels into planes R, G, B, each inputHeight × size long.
        for (var index = 0; index < plane; index++)
        {
            data[index] = pixels[index].Item0 / 255f;
            data[plane + index] = pixels[index].Item1 / 255f;
            data[2 * plane + index] = pixels[index].Item2 / 255f;
        }
        return new(new ImageTensor(data, 1, 3, inputHeight, size), new LetterboxTransform(scale, paddingLeft, paddingTop, width, height));
    }
}
