/*
 * Turns one BGRA frame into a text-detection input image, and records how to map detected
 * coordinates back to the source. Prepare copies the pixels into an OpenCV matrix. It shrinks
 * frames whose longer side exceeds 2000 and enlarges frames whose shorter side is under 30, and
 * ScaleByMaximum snaps both sides to multiples of 32. Very wide or very short results then get
 * equal black bands above and below. The returned record holds the final image, the restore scales
 * from the resize that ran last, and the top padding that was added.
 */
using BrineVel.Inference.Preprocessing;
using OpenCvSharp;

namespace BrineVel.Inference.Ocr;

/// <summary>Preprocessed RapidOCR detection frame and reversible coordinate mapping.</summary>
public sealed record OcrPreparedFrame(
    OcrImageBuffer Image,
    float RestoreScaleX,
    float RestoreScaleY,
    int PaddingLeft,
    int PaddingTop);

/// <summary>RapidOCR-compatible detection resize, padding, and PP-OCR normalization.</summary>
public static class RapidOcrFramePreprocessor
{
    /// <summary>Maximum side accepted by the pinned RapidOCR text detection algorithm.</summary>
    public const int MaximumSideLength = 2000;

    /// <summary>Smallest side before RapidOCR scales the source image upward.</summary>
    public const int MinimumSideLength = 30;

    /// <summary>RapidOCR width/height ratio limit before vertical padding is applied.</summary>
    public const int WidthHeightRatioLimit = 8;

    /// <summary>Creates a DBNet NCHW tensor from one BGRA8 frame.</summary>
    public static OcrPreparedFrame Prepare(ReadOnlySpan<byte> bgra, int width, int height, int stride) =>
        Prepare((ReadOnlyMemory<byte>)bgra.Slice(0, checked(stride * height)).ToArray(), width, height, stride);

    internal static OcrPreparedFrame Prepare(ReadOnlyMemory<byte> bgraMemory, int width, int height, int stride)
    {
        // Validation runs before any slicing, so a bad width, height or stride fails before a
        // matrix is built over the buffer.
        OcrImageGeometry.ValidateBgraSurface(bgraMemory.Span, width, height, stride);
        var bgra = BgraMemory.GetArray(bgraMemory, checked(stride * height));
        using var source = Mat.FromPixelData(height, width, MatType.CV_8UC4, bgra, stride);
        // The clone lets the resize steps swap and dispose the working matrix freely without
        // touching the matrix that wraps the caller's bytes.
        var working = source.Clone();
        float restoreScaleX = 1f, restoreScaleY = 1f;
        try
        {
            if (Math.Max(working.Width, working.Height) > MaximumSideLength)
            {
                var resized = ScaleByMaximum(working, MaximumSideLength, downscale: false, out restoreScaleX, out restoreScaleY);
                working.Dispose();
                working = resized;
            }
            if (Math.Min(working.Width, working.Height) < MinimumSideLength)
            {
                // Here downscale: true means the shorter side is compared, so the shorter side is
                // scaled up toward 30.
                var resized = ScaleByMaximum(working, MinimumSideLength, downscale: true, out restoreScaleX, out restoreScaleY);
                working.Dispose();
                working = resized;
            }
            var cropHeight = 0;
            if (working.Height <= MinimumSideLength || working.Width / (double)working.Height > WidthHeightRatioLimit)
            {
                // Example: a 1280x32 working image has ratio 40, so cropHeight = |max(160, 30) * 2
                // - 32| / 2 = 144, and the padded image becomes 1280x320.
                cropHeight = Math.Abs(Math.Max(working.Width / WidthHeightRatioLimit, MinimumSideLength) * 2 - working.Height) / 2;
            }
            if (cropHeight == 0)
            {
                // The image buffer is built from the working matrix here, before the finally block
                // disposes that matrix.
                return new(OcrImageGeometry.FromBgraMat(working), restoreScaleX, restoreScaleY, 0, 0);
            }
            using var padded = new Mat();
            Cv2.CopyMakeBorder(working, padded, cropHeight, cropHeight, 0, 0, BorderTypes.Constant, new Scalar(0, 0, 0));
            // PaddingTop equals the band height, so callers subtract it from detected y values
            // before applying RestoreScaleY.
            return new(OcrImageGeometry.FromBgraMat(padded), restoreScaleX, restoreScaleY, 0, cropHeight);
        }
        finally
        {
            working.Dispose();
        }
    }

    /// <summary>
    /// Scales the chosen side to the target length, then rounds each side to a multiple of 32 with
    /// a floor of 32. It also returns source-over-result ratios for restoring coordinates.
    /// </summary>
    private static Mat ScaleByMaximum(Mat source, int maximum, bool downscale, out float restoreScaleX, out float restoreScaleY)
    {
        var comparisonSide = downscale ? Math.Min(source.Width, source.Height) : Math.Max(source.Width, source.Height);
        var ratio = maximum / (double)comparisonSide;
        var resizedWidth = (int)(source.Width * ratio);
        var resizedHeight = (int)(source.Height * ratio);
        // Example: 4000x3000 with maximum 2000 gives ratio 0.5 and 2000x1500; 2000/32 = 62.5
        // rounds to even 62, giving 1984, and 1500/32 = 46.875 rounds to 47, giving 1504.
        var adjustedWidth = Math.Max(32, (int)Math.Round(resizedWidth / 32d, MidpointRounding.ToEven) * 32);
        var adjustedHeight = Math.Max(32, (int)Math.Round(resizedHeight / 32d, MidpointRounding.ToEven) * 32);
        var scaled = new Mat();
        try
        {
            Cv2.Resize(source, scaled, new Size(adjustedWidth, adjustedHeight), 0, 0, InterpolationFlags.Linear);
            // For that example the restore scales are 4000/1984 ≈ 2.016 and 3000/1504 ≈ 1.995, so
            // a detected x of 100 maps back to about 201.6.
            restoreScaleX = source.Width / (float)adjustedWidth;
            restoreScaleY = source.Height / (float)adjustedHeight;
            return scaled;
        }
        catch
        {
            // The new matrix is disposed only when Resize throws; on success ownership passes to
            // the caller.
            scaled.Dispose();
            throw;
        }
    }
}
