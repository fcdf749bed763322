namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Computes the three icon descriptors FrozenIconMatcherContract compares: per-channel colour
/// histograms (3 x 256), gradient orientation histograms on a 16 x 16 cell grid (9 bins each) and
/// a 64-entry difference hash.
/// </summary>
internal static class RuntimeIconMatcher
{
    private const int EdgeSide = 48, EdgeCells = 16, EdgeBins = 9;

    internal static (float[] Color, float[] Edge, byte[] Hash) Descriptor(BgraImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Width <= 0 || image.Height <= 0) throw new ArgumentException("图标图像为空。", nameof(image));
        var color = new float[3 * 256];
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                for (int channel = 0; channel < 3; channel++)
                    color[channel * 256 + image.Pixels[y * image.Stride + x * 4 + channel]]++;
        // Each channel histogram sums to 1, so icons of different sizes compare alike.
        float pixels = image.Width * (float)image.Height;
        for (int index = 0; index < color.Length; index++) color[index] /= pixels;

        var edge = new float[EdgeCells * EdgeCells * EdgeBins];
        int cell = EdgeSide / EdgeCells;
        for (int y = 1; y < EdgeSide - 1; y++)
            for (int x = 1; x < EdgeSide - 1; x++)
            {
                float dx = Gray(image, x + 1, y, EdgeSide, EdgeSide) - Gray(image, x - 1, y, EdgeSide, EdgeSide);
                float dy = Gray(image, x, y + 1, EdgeSide, EdgeSide) - Gray(image, x, y - 1, EdgeSide, EdgeSide);
                // Unsigned orientation in 0..pi, weighted by gradient magnitude.
                double angle = Math.Atan2(dy, dx);
                if (angle < 0) angle += Math.PI;
                int bin = Math.Min(EdgeBins - 1, (int)(angle / Math.PI * EdgeBins));
                edge[((y / cell) * EdgeCells + x / cell) * EdgeBins + bin] += MathF.Sqrt(dx * dx + dy * dy);
            }

        // Difference hash: 8 rows of 9 samples, one entry per horizontal neighbour pair.
        var hash = new byte[64];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                hash[y * 8 + x] = (byte)(Gray(image, x, y, 9, 8) < Gray(image, x + 1, y, 9, 8) ? 1 : 0);
        return (color, edge, hash);
    }

    /// <summary>
    /// Grey value at (x, y) of the image resampled to width x height by nearest neighbour.
    /// </summary>
    private static float Gray(BgraImage image, int x, int y, int width, int height)
    {
        int sourceX = Math.Min(image.Width - 1, x * image.Width / width);
        int sourceY = Math.Min(image.Height - 1, y * image.Height / height);
        int offset = sourceY * image.Stride + sourceX * 4;
        return (image.Pixels[offset] * 29 + image.Pixels[offset + 1] * 150 + image.Pixels[offset + 2] * 77) / 256f;
    }
}
