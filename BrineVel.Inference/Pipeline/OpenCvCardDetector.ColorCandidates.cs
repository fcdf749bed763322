/*
 * Finds card-like rectangles in a BGR frame by their colour. It smooths the frame and converts it
 * to HSV, Lab and grayscale, then builds a mask of long straight edges. For each hue band, plus a
 * low-saturation neutral band, it thresholds the frame, erases the edge-mask pixels, finds outer
 * contours and keeps boxes that pass size, shape, fill and border tests. It scores the kept boxes
 * and removes duplicates by overlap. The other static helpers measure coverage, row heights from
 * box layout, layout fit, inner content and box grouping; none of them share state.
 */
using System.Collections.Concurrent;
using OpenCvSharp;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;

public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    private static List<Candidate> FindColorCandidates(Mat bgr)
    {
        // Sizes are tuned for 2560x1440, and the smaller ratio is used; a 1280x720 frame gives
        // 0.5, so the line kernels are max(12, 13) = 13 px long.
        var scale = Math.Min(bgr.Height / 1440d, bgr.Width / 2560d);
        using var smoothed = new Mat();
        using var hsv = new Mat();
        using var lab = new Mat();
        using var gray = new Mat();
        using var edges = new Mat();
        using var horizontalKernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(Math.Max(12, RoundHalfToEven(26 * scale)), 1));
        using var verticalKernel = Cv2.GetStructuringElement(
            MorphShapes.Rect,
            new Size(1, Math.Max(12, RoundHalfToEven(26 * scale))));
        using var edgeBridgeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        // MinFit is the scale cut-off; frames below it get a 2x2 opening kernel so thin colour
        // areas survive.
        var closeSize = scale >= MinFit ? 3 : 2;
        using var closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(closeSize, closeSize));

        Cv2.MedianBlur(bgr, smoothed, 3);
        Cv2.CvtColor(smoothed, hsv, ColorConversionCodes.BGR2HSV);
        Cv2.CvtColor(smoothed, lab, ColorConversionCodes.BGR2Lab);
        Cv2.CvtColor(smoothed, gray, ColorConversionCodes.BGR2GRAY);
        // The low thresholds of 10 and 30 keep faint card borders as edges.
        Cv2.Canny(gray, edges, 10, 30, apertureSize: 3);

        using var horizontalEdges = new Mat();
        using var verticalEdges = new Mat();
        using var lineMask = new Mat();
        // Opening with a long 1-pixel kernel keeps only straight edge runs at least the kernel's
        // length, dropping text and texture edges.
        Cv2.MorphologyEx(edges, horizontalEdges, MorphTypes.Open, horizontalKernel, iterations: 1);
        Cv2.MorphologyEx(edges, verticalEdges, MorphTypes.Open, verticalKernel, iterations: 1);
        Cv2.BitwiseOr(horizontalEdges, verticalEdges, lineMask);
        // The 3x3 dilation closes one-pixel gaps so the line mask can fully separate touching
        // colour areas.
        Cv2.Dilate(lineMask, lineMask, edgeBridgeKernel, iterations: 1);

        // At scale 1 this gives 32 px and 1000 px²; at 0.5 it gives 16 px and 250 px².
        var minSide = Math.Max(12, RoundHalfToEven(32 * scale));
        var minArea = Math.Max(160, RoundHalfToEven(1000 * scale * scale));
        var screenArea = (double)bgr.Width * bgr.Height;
        var maxArea = screenArea * 0.12;
        // Hue uses OpenCV's 8-bit range of 0 to 179, so red wraps and needs two bands; neutral
        // takes every hue and is limited by saturation instead.
        var regions = new (string Name, int Hue0, int Hue1)[]
        {
            ("red", 0, 9),
            ("gold", 10, 35),
            ("green", 36, 88),
            ("blue", 89, 119),
            ("purple", 120, 164),
            ("red-wrap", 165, 179),
            ("neutral", 0, 179),
        };
        var candidates = new List<Candidate>();

        foreach (var region in regions)
        {
            using var upper = new Mat();
            using var regionMask = new Mat();
            if (string.Equals(region.Name, "neutral", StringComparison.Ordinal))
            {
                using var neutralSaturation = new Mat();
                // The neutral band needs saturation of at most 19, value between 22 and 120, and
                // Lab a and b within 12 of 128, which is the 8-bit zero-chroma point.
                Cv2.InRange(hsv, new Scalar(0, 0, 22), new Scalar(179, 19, 120), upper);
                Cv2.InRange(lab, new Scalar(0, 116, 116), new Scalar(255, 140, 140), neutralSaturation);
                Cv2.BitwiseAnd(upper, neutralSaturation, upper);
            }
            else
            {
                Cv2.InRange(
                    hsv,
                    new Scalar(region.Hue0, 20, 18),
                    new Scalar(region.Hue1, 255, 160),
                    upper);
            }
            // Clearing straight-edge pixels cuts neighbouring same-coloured cards apart, so they
            // give separate contours instead of one merged box.
            upper.SetTo(Scalar.All(0), lineMask);
            Cv2.MorphologyEx(
                upper,
                regionMask,
                MorphTypes.Open,
                closeKernel,
                iterations: 1);

            Cv2.FindContours(regionMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (var contour in contours)
            {
                var rect = Cv2.BoundingRect(contour);
                var area = (double)rect.Width * rect.Height;
                if (Math.Min(rect.Width, rect.Height) < minSide
                    || area < minArea
                    || area > maxArea
                    || Aspect(rect) > 7)
                {
                    continue;
                }

                using var foregroundMask = new Mat(regionMask, rect);
                var density = Density(foregroundMask);
                // The border strip is a 24th of the shorter side, at least 1 px; a 96x120 box gets
                // 4 px strips.
                var borderThickness = Math.Max(1, Math.Min(rect.Width, rect.Height) / 24);
                var edgeCoverage = new[]
                {
                    EdgeCoverage(regionMask, new Rect(rect.X, rect.Y, rect.Width, borderThickness)),
                    EdgeCoverage(regionMask, new Rect(rect.X, rect.Bottom - borderThickness, rect.Width, borderThickness)),
                    EdgeCoverage(regionMask, new Rect(rect.X, rect.Y, borderThickness, rect.Height)),
                    EdgeCoverage(regionMask, new Rect(rect.Right - borderThickness, rect.Y, borderThickness, rect.Height)),
                };
                var contourFill = Cv2.ContourArea(contour) / area;
                // At least three of the four strips must reach FullReferenceColorMinEdgeCoverage,
                // so one broken side is allowed.
                if (density < 0.25
                    || edgeCoverage.Count(coverage => coverage >= FullReferenceColorMinEdgeCoverage) < 3
                    || contourFill < 0.48)
                {
                    continue;
                }

                // The weights add up to 1, and density is full once it reaches 0.7. Density 0.7,
                // coverage 0.8 and fill 0.9 give 0.36 + 0.272 + 0.27 = 0.902. Neutral boxes are
                // scaled to 0.7 of that, here 0.6314.
                var score = 0.36 * Math.Min(1.0, density / 0.7)
                    + 0.34 * edgeCoverage.Average()
                    + 0.3 * Math.Min(1.0, contourFill);
                if (string.Equals(region.Name, "neutral", StringComparison.Ordinal))
                {
                    score *= 0.7;
                }
                candidates.Add(new Candidate(
                    rect,
                    Math.Round(score, 6),
                    $"color:{region.Name}"));
            }
        }

        // Boxes with IoU of 0.9 or more against a higher-scored box are dropped.
        return Deduplicate(candidates, 0.9, true);
    }

    private static double Density(Mat mask)
    {
        // Fraction of non-zero pixels, from 0 to 1.
        return Cv2.CountNonZero(mask) / (double)(mask.Rows * mask.Cols);
    }

    private static double EdgeCoverage(Mat mask, Rect rect)
    {
        using var edge = new Mat(mask, rect);
        return Density(edge);
    }

    private static double[] ColorPerimeterCoverage(Rect rect, Mat regionMask, Mat foregroundMask)
    {
        // Each side line is shortened by 3 px at both ends, so the corners do not count.
        var inset = 3;
        return new[]
        {
            MaskCoverage(foregroundMask, rect.X + inset, rect.Y, rect.Right - inset, rect.Y, true),
            MaskCoverage(foregroundMask, rect.X + inset, rect.Bottom - 1, rect.Right - inset, rect.Bottom - 1, true),
            MaskCoverage(regionMask, rect.X, rect.Y + inset, rect.X, rect.Bottom - inset, false),
            MaskCoverage(regionMask, rect.Right - 1, rect.Y + inset, rect.Right - 1, rect.Bottom - inset, false),
        };
    }

    private static double MaskCoverage(Mat mask, int xStart, int yStart, int xEnd, int yEnd, bool horizontal)
    {
        // Each step checks a 5-pixel band across the line, from 2 before to 2 after it, cut to the
        // mask bounds. A step counts once if any pixel in the band is 14 or more.
        var lateralFrom = Math.Max(0, (horizontal ? yStart : xStart) - 2);
        var lateralTo = Math.Min(horizontal ? mask.Height : mask.Width, (horizontal ? yStart : xStart) + 3);
        var stepFrom = Math.Max(0, horizontal ? xStart : yStart);
        var stepTo = Math.Min(horizontal ? mask.Width : mask.Height, horizontal ? xEnd : yEnd);
        // If clipping leaves an empty range, the result is 0, with no division.
        if (lateralTo <= lateralFrom || stepTo <= stepFrom)
        {
            return 0.0;
        }

        var coveredSteps = 0;
        var indexer = mask.GetUnsafeGenericIndexer<byte>();
        for (var step = stepFrom; step < stepTo; step++)
        {
            for (var lateral = lateralFrom; lateral < lateralTo; lateral++)
            {
                var row = horizontal ? lateral : step;
                var column = horizontal ? step : lateral;
                if (indexer[row, column] >= 14)
                {
                    coveredSteps++;
                    break;
                }
            }
        }

        return coveredSteps / (double)(stepTo - stepFrom);
    }

    private static (double? Value, int LayoutCandidateCount) ColorLayoutHeightMedian(
        List<Candidate> candidates,
        int entireHeight)
    {
        // Row heights may range from 2.8% of the frame height, at least 18 px, up to 15%; for 1080
        // px that is about 30 to 162 px.
        var minRowHeight = Math.Max(
            18.0,
            entireHeight * 0.028);
        var maxRowHeight = entireHeight * 0.15;
        var layout = candidates
            .Select(candidate => (Height: candidate.Rect.Height, Coverage: candidate.Support))
            .Where(item => minRowHeight <= item.Height && item.Height <= maxRowHeight)
            .ToArray();
        // Fewer than three boxes in that range give no estimate.
        if (layout.Length < 3)
        {
            return (null, 0);
        }

        const int probeCount = FullReferenceColorLayoutHeightProbeCount;
        var best = 0;
        var bestScore = double.NegativeInfinity;
        // Every whole-pixel height is tried; because the test is strictly greater, ties keep the
        // smallest probe.
        for (var probe = (int)minRowHeight; probe <= (int)maxRowHeight; probe++)
        {
            var score = layout.Sum(item => LayoutMatchScore(item, probe, probeCount));
            if (score > bestScore)
            {
                bestScore = score;
                best = probe;
            }
        }

        // Only boxes that reach the full LayoutMatchScore of probeCount at the best height count
        // toward the median.
        var matches = layout
            .Where(item => LayoutMatchScore(item, best, probeCount) == probeCount)
            .Select(item => item.Height)
            .Order()
            .ToArray();
        if (matches.Length == 0)
        {
            return (null, 0);
        }

        // Heights 40, 42, 44 and 46 give (42 + 44) / 2 = 43.
        var median = matches.Length % 2 == 0
            ? (matches[matches.Length / 2 - 1] + matches[matches.Length / 2]) / 2.0
            : matches[matches.Length / 2];
        return (median, matches.Length);
    }

    internal static double LayoutOutlierPenalty(Rect rect, double? median)
    {
        if (!median.HasValue || median.Value <= 0)
        {
            return 0.0;
        }

        // Both sides are measured against the median height. The side farthest from it sets the
        // result, which falls to 0 at 24% off. With median 50, a 56x50 box gives 1 − 0.12/0.24 =
        // 0.5.
        var relativeSides = new[] { rect.Width / median.Value, rect.Height / median.Value };
        if (relativeSides.Any(side => side <= 0))
        {
            return 0.0;
        }

        return Math.Max(
            0.0,
            1.0
            - relativeSides.Max(side => Math.Abs(side - 1.0))
            / 0.24);
    }

    private static bool ContentConfirmsColorCandidate(Mat bgr, Mat edges, Rect rect)
    {
        // The border is cut away, 12% of width and 15% of height and at least 3 px each. A 100x140
        // box leaves a 76x98 inner area.
        var insetX = Math.Max(
            3,
            RoundHalfToEven(rect.Width * 0.12));
        var insetY = Math.Max(
            3,
            RoundHalfToEven(rect.Height * 0.15));
        var inner = new Rect(
            rect.X + insetX,
            rect.Y + insetY,
            rect.Width - insetX * 2,
            rect.Height - insetY * 2);
        if (inner.Width <= 0 || inner.Height <= 0)
        {
            return false;
        }

        using var innerBgr = new Mat(bgr, inner);
        using var innerEdges = new Mat(edges, inner);
        Cv2.MeanStdDev(innerBgr, out _, out var std);
        // The inner area must vary in colour, with a mean channel standard deviation of at least
        // 6, and must have at least 1.8% edge pixels. A flat colour block fails.
        return (std.Val0 + std.Val1 + std.Val2) / 3.0 >= 6
            && Density(innerEdges) >= 0.018;
    }

    internal static bool ContainedLayoutGroup(Rect candidate, Rect other, double height)
    {
        // The alignment tolerance is 10% of the height, at least 4 px.
        var tolerance = Math.Max(
            4.0,
            height * 0.1);
        var verticalOverlap = Math.Max(0, Math.Min(candidate.Bottom, other.Bottom) - Math.Max(candidate.Y, other.Y));
        var horizontalOverlap = Math.Max(0, Math.Min(candidate.Right, other.Right) - Math.Max(candidate.X, other.X));
        // The gap is the smaller distance between facing edges, taken in both orders; it is
        // absolute, so overlapping boxes also give a small gap.
        var horizontalGap = Math.Min(
            Math.Abs(candidate.Right - other.X),
            Math.Abs(other.Right - candidate.X));
        var verticalGap = Math.Min(
            Math.Abs(candidate.Bottom - other.Y),
            Math.Abs(other.Bottom - candidate.Y));

        // Since && binds tighter than ||, two layouts match. In the first, the boxes sit side by
        // side within 24% of the height, share MinFit of the height vertically and align at top or
        // bottom. In the second, they are stacked, with the same rules turned.
        return horizontalGap <= height * 0.24
            && verticalOverlap >= height * MinFit
            && Math.Min(
                Math.Abs(candidate.Y - other.Y),
                Math.Abs(candidate.Bottom - other.Bottom)) <= tolerance
            || verticalGap <= height * 0.24
            && horizontalOverlap >= height * MinFit
            && Math.Min(
                Math.Abs(candidate.X - other.X),
                Math.Abs(candidate.Right - other.Right)) <= tolerance;
    }

    private static List<Candidate> Deduplicate(IEnumerable<Candidate> candidates, double threshold, bool inclusive)
    {
        var accepted = new List<Candidate>();
        // Higher scores rank first. The first box kept in each overlap group wins.
        foreach (var candidate in candidates
            .OrderByDescending(candidate => candidate.Score))
        {
            // With inclusive true an IoU equal to the threshold also counts as a duplicate;
            // otherwise only a larger IoU does.
            if (accepted.Any(existing => inclusive
                ? Iou(existing.Rect, candidate.Rect) >= threshold
                : Iou(existing.Rect, candidate.Rect) > threshold))
            {
                continue;
            }
            accepted.Add(candidate);
        }
        return accepted;
    }

    private static double Iou(Rect a, Rect b)
    {
        var intersect = (double)Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X))
            * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y));
        // The union is at least 1, so two empty boxes give 0 instead of dividing by zero.
        return intersect / Math.Max(1.0, (double)a.Width * a.Height + (double)b.Width * b.Height - intersect);
    }

    /// <summary>
    /// Always 1 or more; a 10x70 box gives 7, the highest ratio the colour search allows.
    /// </summary>
    private static double Aspect(Rect rect) => Math.Max(
        rect.Width / (double)rect.Height,
        rect.Height / (double)rect.Width);

    private static int RoundHalfToEven(double value)
    {
        // Midpoints go to the even integer, so 12.5 gives 12 and 13.5 gives 14. Checked throws
        // OverflowException when the value does not fit an int.
        return checked((int)Math.Round(value, MidpointRounding.ToEven));
    }

    private static DetectionBounds ToDetectionBounds(Rect rect)
    {
        // Gives corner coordinates; Right and Bottom lie one past the last pixel.
        return new DetectionBounds(rect.X, rect.Y, rect.Right, rect.Bottom);
    }

    public void Dispose()
    {
        // Only sets the flag; no native resources are freed here.
        _disposed = true;
    }
}
