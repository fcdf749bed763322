/*
 * Reduces an image to a 64-bit average hash: Compute samples an 8x8 gray grid inside a small
 * border crop and sets a bit for each cell at or above the mean, and AreSimilar calls two hashes
 * alike when at most 10 bits differ.
 */
namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Small structure fingerprint for delayed game-client image updates. It
/// deliberately ignores color and local comparison policy and only answers
/// whether two captures have materially similar visual structure.
/// </summary>
internal static class VisualContentFingerprint
{
    private const int HammingThreshold = 10;

    public static ulong Compute(BgraImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Empty images or short pixel buffers return 0.
        if (image.Width <= 0 || image.Height <= 0 || image.Pixels.Length < image.Stride * image.Height)
        {
            return 0;
        }

        Span<int> grayValues = stackalloc int[8 * 8];
        var sum = 0;
        // The crop is an eighth of each side, capped at 6; e.g. width 100 gives crop 6 and
        // scanWidth 88, so columns sample x = 6 to 93.
        var horizontalCrop = Math.Min(image.Width / 8, 6);
        var verticalCrop = Math.Min(image.Height / 8, 6);
        var scanWidth = Math.Max(1, image.Width - horizontalCrop * 2);
        var scanHeight = Math.Max(1, image.Height - verticalCrop * 2);

        for (var row = 0; row < 8; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                var sampleX = horizontalCrop + (column * Math.Max(0, scanWidth - 1) / 7);
                var sampleY = verticalCrop + (row * Math.Max(0, scanHeight - 1) / 7);
                var offset = sampleY * image.Stride + sampleX * 4;
                // Bytes are read as B, G, R, and the weights sum to 256, so the shift keeps gray
                // within 0 to 255.
                var gray = (image.Pixels[offset] * 29 + image.Pixels[offset + 1] * 150 + image.Pixels[offset + 2] * 77) >> 8;
                grayValues[row * 8 + column] = gray;
                sum += gray;
            }
        }

        var averageGray = sum / 64;
        var hash = 0UL;
        for (var index = 0; index < grayValues.Length; index++)
        {
            if (grayValues[index] >= averageGray)
            {
                // Bit index is row-major, row * 8 + column.
                hash |= 1UL << index;
            }
        }

        return hash;
    }

    public static bool AreSimilar(ulong left, ulong right) =>
        System.Numerics.BitOperations.PopCount(left ^ right) <= HammingThreshold;
}
