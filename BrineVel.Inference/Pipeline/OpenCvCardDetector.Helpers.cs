using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// The candidate type and the helpers the main pass and its grid repair call that no other piece
/// defines.
/// </summary>
public sealed partial class OpenCvCardDetector
{
    /// <summary>
    /// Share of a side that must be outlined for it to count in colour proposals and layout samples.
    /// </summary>
    private const double FullReferenceColorMinEdgeCoverage = 0.5;

    /// <summary>
    /// Checks per layout sample: its height, then each of its four sides.
    /// </summary>
    private const int FullReferenceColorLayoutHeightProbeCount = 5;

    /// <summary>
    /// A proposed card rectangle; the passes refine its score, support and grid evidence in place.
    /// Compared by reference, so equal rectangles from two proposers stay two candidates.
    /// </summary>
    private sealed class Candidate(Rect rect, double score, string source, double[]? support = null)
    {
        public Rect Rect { get; } = rect;
        public double Score { get; set; } = score;
        public string Source { get; } = source;
        /// <summary>Edge support of the left, right, top and bottom sides, each 0..1.</summary>
        public double[] Support { get; set; } = support ?? [];
        public double Fit { get; set; }
        public bool HasContent { get; set; }
        public int Neighbors { get; set; }
        public bool BrokenGridMerge { get; init; }
    }

    /// <summary>
    /// Per-side support (left, right, top, bottom): the share of positions along the side, 3 px in
    /// from the corners, whose gradient within 2 px of the side reaches 14.
    /// </summary>
    private static double[] CardBoundarySupport(Rect rect, Mat vertical, Mat horizontal) =>
    [
        SideSupport(vertical, rect.X, rect.Y + 3, rect.Bottom - 3, rowBoundary: false),
        SideSupport(vertical, rect.Right - 1, rect.Y + 3, rect.Bottom - 3, rowBoundary: false),
        SideSupport(horizontal, rect.Y, rect.X + 3, rect.Right - 3, rowBoundary: true),
        SideSupport(horizontal, rect.Bottom - 1, rect.X + 3, rect.Right - 3, rowBoundary: true),
    ];

    /// <summary>
    /// MaskCoverage along one side; a side off the gradient has no support (MaskCoverage would
    /// still read the in-image part of its 5 px band).
    /// </summary>
    private static double SideSupport(Mat gradient, int center, int start, int end, bool rowBoundary)
    {
        if (center < 0 || center >= (rowBoundary ? gradient.Height : gradient.Width)) return 0d;
        return rowBoundary
            ? MaskCoverage(gradient, start, center, end, center, horizontal: true)
            : MaskCoverage(gradient, center, start, center, end, horizontal: false);
    }

    /// <summary>
    /// The same side limits the main pass applies to colour regions: every side at least 0.45 and a
    /// mean of at least 0.72.
    /// </summary>
    private static bool ExactBoundarySupport(double[] support) =>
        support.Length == 4 && support.Min() >= .45 && support.Average() >= .72;

    /// <summary>
    /// How well a rectangle fits whole card units of the cell: the layout fit of one unit after
    /// dividing each side by its rounded cell count, so 1x1 and multi-cell cards score alike.
    /// </summary>
    private static double CardUnitFit(Rect rect, double cell)
    {
        if (cell <= 0 || rect.Width <= 0 || rect.Height <= 0) return 0d;
        int columns = Math.Max(1, RoundHalfToEven(rect.Width / cell));
        int rows = Math.Max(1, RoundHalfToEven(rect.Height / cell));
        return LayoutOutlierPenalty(new Rect(rect.X, rect.Y, rect.Width / columns, rect.Height / rows), cell);
    }

    private static int IntersectionArea(Rect a, Rect b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X)) * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y));

    /// <summary>
    /// A separator line near the expected split of a merged pair, searched like any other
    /// separator near a grid line.
    /// </summary>
    private static bool HasSeparatingBoundary(Mat image, Mat gradient, Mat crossGradient, int line, int start, int end, bool horizontalLine, double cell) =>
        HasSeparatorNear(gradient, crossGradient, line, start, end, horizontalLine, cell, 14);

    /// <summary>
    /// True when every side of the child lies on a cell line of the parent's grid, within 16% of a
    /// cell and at least 3 px.
    /// </summary>
    private static bool HasNestedStackBoundaries(Rect parent, Rect child, int columns, int rows, double cell)
    {
        double tolerance = Math.Max(3d, cell * 0.16);
        bool OnLine(int value, int origin, double pitch) =>
            Math.Abs(value - origin - (Math.Round((value - origin) / pitch) * pitch)) <= tolerance;
        double columnPitch = (double)parent.Width / columns;
        double rowPitch = (double)parent.Height / rows;
        return OnLine(child.X, parent.X, columnPitch) && OnLine(child.Right, parent.X, columnPitch)
            && OnLine(child.Y, parent.Y, rowPitch) && OnLine(child.Bottom, parent.Y, rowPitch);
    }

    /// <summary>
    /// 0 unless the sample height is within 6% (at least 2 px) of the probe; then 1 plus one for
    /// each outlined side, so a full match scores probeCount.
    /// </summary>
    private static int LayoutMatchScore((int Height, double[] Coverage) item, int probe, int probeCount)
    {
        if (Math.Abs(item.Height - probe) > Math.Max(2d, probe * 0.06)) return 0;
        return Math.Min(probeCount, 1 + item.Coverage.Count(coverage => coverage >= FullReferenceColorMinEdgeCoverage));
    }

    /// <summary>
    /// Distance in pixels from value to the nearest line of the lattice through origin with the
    /// given period.
    /// </summary>
    private static double GridDistance(int value, int origin, double period)
    {
        if (period <= 0) return Math.Abs(value - origin);
        double residue = (((value - origin) % period) + period) % period;
        return Math.Min(residue, period - residue);
    }

    /// <summary>
    /// A line is visible in the image when at least 80% of its samples differ by 8 grey levels or
    /// more from both pixels 2 px away across the line.
    /// </summary>
    private static bool HasVisibleLine(Mat image, int line, int start, int end, bool horizontalLine)
    {
        int lineCount = horizontalLine ? image.Height : image.Width;
        int length = horizontalLine ? image.Width : image.Height;
        start = Math.Max(0, start);
        end = Math.Min(length, end);
        if (end <= start || line < 2 || line >= lineCount - 2) return false;
        double Gray(int across, int along)
        {
            var pixel = horizontalLine ? image.At<Vec3b>(across, along) : image.At<Vec3b>(along, across);
            return (pixel.Item0 + pixel.Item1 + pixel.Item2) / 3d;
        }
        int visible = 0;
        for (int offset = start; offset < end; offset++)
        {
            double center = Gray(line, offset);
            if (Math.Abs(center - Gray(line - 2, offset)) >= 8 && Math.Abs(center - Gray(line + 2, offset)) >= 8) visible++;
        }
        return visible >= (end - start) * 0.8;
    }

    /// <summary>
    /// Two cards belong to one lattice when the gap between them is at most 0.2 pitch on one axis
    /// while they share at least half the smaller extent on the other.
    /// </summary>
    internal static bool CompatibleNeighbors(Rect first, Rect second, double pitch)
    {
        int gapX = Math.Max(first.X, second.X) - Math.Min(first.Right, second.Right);
        int gapY = Math.Max(first.Y, second.Y) - Math.Min(first.Bottom, second.Bottom);
        return (gapX <= pitch * .2 && -gapY >= Math.Min(first.Height, second.Height) * .5)
            || (gapY <= pitch * .2 && -gapX >= Math.Min(first.Width, second.Width) * .5);
    }
}

internal static class OpenCvCardUnits
{
    /// <summary>
    /// A side within 25% of one cell, the size of a single card.
    /// </summary>
    internal static bool IsNearlyCardUnit(this int side, double cell) =>
        cell > 0 && Math.Abs(side / cell - 1) <= 0.25;
}
