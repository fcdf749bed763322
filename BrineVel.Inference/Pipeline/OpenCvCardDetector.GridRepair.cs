/*
 * Recovers card-sized rectangles that a first detection pass missed or merged, working from
 * separate vertical-edge and horizontal-edge gradient images read as single-byte images.
 * RepairGridCandidates probes the four neighbour cells around each card-sized candidate and
 * collects up to two strong lines per side with CardBoundaryCandidates. It scores every
 * combination of those lines with the exact boundary checks, and TryExactBorderlessCardRefinement
 * nudges single edges when a combination fails the side-balance test. TrySplitMergedCardPairs runs
 * that repair only inside two-card regions and, when a separating boundary exists, replaces each
 * region in the caller's list with its two halves. SuppressNestedStackCandidates and the
 * containment helpers drop candidates lying on the unit grid of a larger one, and MaxChannelSobel
 * builds a per-pixel channel-maximum gradient; all methods are static and share no state.
 */
using System.Collections.Immutable;
using BrineVel.Recognition;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    /// <summary>
    /// Returns only new repaired candidates and leaves raw unchanged. Each card-sized candidate
    /// spawns four neighbour probes, so up to 2048 probes run, and each tries at most 16 line
    /// combinations because every side list holds at most two lines. refinementRegions limits
    /// probes to those regions, and occupiedRegions vetoes any probe that touches them.
    /// visualProofRequired enables the borderless fallback and also makes it run when no bordered
    /// fit was found.
    /// </summary>
    private static List<Candidate> RepairGridCandidates(List<Candidate> raw, double cell, Mat image, Mat vertical, Mat horizontal, IReadOnlyList<OpenCvSharp.Rect>? refinementRegions = null, bool visualProofRequired = false, IReadOnlyList<OpenCvSharp.Rect>? occupiedRegions = null)
    {
        // Apply only to dense grid evidence. The limit keeps grid recovery bounded.
        Candidate[] dense = raw.Where(candidate => candidate.Rect.Width.IsNearlyCardUnit(cell) && candidate.Rect.Height.IsNearlyCardUnit(cell)).Take(512).ToArray();
        List<Candidate> proposals = [];
        HashSet<OpenCvSharp.Rect> emittedRegions = [];
        // Neighbours lie one cell plus a 6% gutter away, and searchRadius is how far each edge may
        // drift from its expected position. Example: cell 100 gives pitch 106 and radius max(4,
        // 17) = 17, so a candidate at X 200 probes a left cell at X 94 with width 100.
        double pitch = cell * 1.06;
        int searchRadius = Math.Max(4, RoundHalfToEven(cell * 0.17));
        foreach (Candidate candidate in dense)
        {
            foreach ((int Dx, int Dy) offset in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                OpenCvSharp.Rect expected = new(RoundHalfToEven(candidate.Rect.X + (offset.Dx * pitch)), RoundHalfToEven(candidate.Rect.Y + (offset.Dy * pitch)), RoundHalfToEven(cell), RoundHalfToEven(cell));
                // Never re-open a neighboring detection.
                if (occupiedRegions is not null && occupiedRegions.Any(placed => IntersectionArea(expected, placed) > 0))
                {
                    continue;
                }
                // Probes that overhang the image by more than searchRadius are dropped. Smaller
                // overhangs are kept because CardBoundaryCandidates clamps its search to the
                // image.
                if (expected.X < -searchRadius || expected.Y < -searchRadius || expected.Right > image.Width + searchRadius || expected.Bottom > image.Height + searchRadius)
                {
                    continue;
                }
                // When refinement regions are given, a probe must overlap one of them by at least
                // half a cell's area.
                if (refinementRegions is not null && !refinementRegions.Any(region => IntersectionArea(region, expected) >= cell * cell * 0.5))
                {
                    continue;
                }
                // Lines are sampled 5 px in from each corner. Left and right positions come from
                // the vertical-edge image and top and bottom from the horizontal one, and each
                // list holds at most two positions near the expected edge.
                int[] leftRows = CardBoundaryCandidates(vertical, expected.X, expected.Y + 5, expected.Bottom - 5, searchRadius, rowBoundary: false);
                int[] rightRows = CardBoundaryCandidates(vertical, expected.Right - 1, expected.Y + 5, expected.Bottom - 5, searchRadius, rowBoundary: false);
                int[] topColumns = CardBoundaryCandidates(horizontal, expected.Y, expected.X + 5, expected.Right - 5, searchRadius, rowBoundary: true);
                int[] bottomColumns = CardBoundaryCandidates(horizontal, expected.Bottom - 1, expected.X + 5, expected.Right - 5, searchRadius, rowBoundary: true);
                Candidate? repaired = null;
                double bestScore = double.NegativeInfinity;
                // Keep a small fallback for exact, connected evidence that only lost a border stroke to thresholding/noise.
                List<OpenCvSharp.Rect>? borderlessProposals = null;
                foreach (int x in leftRows)
                {
                    foreach (int right in rightRows)
                    {
                        foreach (int y in topColumns)
                        {
                            foreach (int bottom in bottomColumns)
                            {
                                // right and bottom are inclusive last-pixel positions, so +1 gives
                                // the size. Crossed lines produce non-positive sizes and are
                                // skipped.
                                OpenCvSharp.Rect proposed = new(x, y, right - x + 1, bottom - y + 1);
                                if (proposed.Width <= 0 || proposed.Height <= 0 || CardUnitFit(proposed, cell) < MinFit)
                                {
                                    continue;
                                }
                                double[] edgeSupport = CardBoundarySupport(proposed, vertical, horizontal);
                                if (!ExactBoundarySupport(edgeSupport))
                                {
                                    continue;
                                }
                                // A box with good mean support but one side much weaker than
                                // another is not accepted here. It is kept for the borderless
                                // fallback only under refinement regions or visual proof.
                                if (!ExactBoundaryScanlines(proposed, vertical, horizontal))
                                {
                                    if (refinementRegions is not null || visualProofRequired)
                                    {
                                        (borderlessProposals ??= []).Add(proposed);
                                    }
                                    continue;
                                }
                                // Score is mean edge support plus 0.15 times fit, minus 0.05 per
                                // cell of Manhattan drift of the top-left corner from the expected
                                // one. Example: with cell 100, a drift of 10 px costs 0.005. On a
                                // tie the first combination found is kept.
                                double score = edgeSupport.Average() + (0.15 * CardUnitFit(proposed, cell)) - (0.05 * (Math.Abs(proposed.X - expected.X) + Math.Abs(proposed.Y - expected.Y)) / cell);
                                if (score <= bestScore)
                                {
                                    continue;
                                }
                                bestScore = score;
                                repaired = new(proposed, edgeSupport.Average(), "grid-boundary", edgeSupport);
                            }
                        }
                    }
                }
                // The fallback runs when the best bordered fit is below 0.8, or under visual proof
                // when no bordered fit exists. A refined box must still beat the bordered score to
                // replace it.
                if ((repaired is not null && CardUnitFit(repaired.Rect, cell) < 0.8) || (repaired is null && visualProofRequired))
                {
                    if (borderlessProposals is not null)
                    {
                        // Under visual proof only the four best-fitting borderless proposals are
                        // refined, which bounds the extra work.
                        IEnumerable<OpenCvSharp.Rect> proposalsToTry = !visualProofRequired
                            ? borderlessProposals
                            : borderlessProposals.OrderByDescending(rect => CardUnitFit(rect, cell)).Take(4);
                        foreach (OpenCvSharp.Rect proposed in proposalsToTry)
                        {
                            if (!TryExactBorderlessCardRefinement(proposed, expected, cell, vertical, horizontal, out OpenCvSharp.Rect refined, out double[] support))
                            {
                                continue;
                            }
                            double score = support.Average() + (0.15 * CardUnitFit(refined, cell)) - (0.05 * (Math.Abs(refined.X - expected.X) + Math.Abs(refined.Y - expected.Y)) / cell);
                            if (score <= bestScore)
                            {
                                continue;
                            }
                            bestScore = score;
                            repaired = new(refined, support.Average(), "grid-boundary", support);
                        }
                    }
                }
                // Neighbouring candidates can repair the same cell. The exact-rectangle set emits
                // that cell once, and the first repair wins.
                if (repaired is not null && emittedRegions.Add(repaired.Rect))
                {
                    proposals.Add(repaired);
                }
            }
        }
        return proposals;
    }

    /// <summary>
    /// Splits merged regions spanning exactly two card units into their halves and mutates raw: the
    /// region's rectangle is removed and the two repaired halves are appended. Returns true when at
    /// least one region was split, and returns false at once when no two-unit region exists.
    /// </summary>
    private static bool TrySplitMergedCardPairs(List<Candidate> raw, List<Candidate> gridCandidates, List<Candidate> mergedCandidates, double cell, Mat image, Mat edges, Mat vertical, Mat horizontal)
    {
        // Width and height are rounded to cells, so both 1x2 and 2x1 regions qualify. They are
        // taken in raster order and capped at 16.
        OpenCvSharp.Rect[] mergedRegions = mergedCandidates
            .Where(candidate => Math.Max(1, RoundHalfToEven(candidate.Rect.Width / cell)) * Math.Max(1, RoundHalfToEven(candidate.Rect.Height / cell)) == 2)
            .OrderBy(candidate => (candidate.Rect.Y * (double)image.Width) + candidate.Rect.X)
            .Take(16)
            .Select(candidate => candidate.Rect)
            .ToArray();
        if (mergedRegions.Length == 0)
        {
            return false;
        }
        // Grid repair probes only cells overlapping a merged region. With no occupied regions
        // passed, a probe may land anywhere inside those regions.
        List<Candidate> repairs = RepairGridCandidates(gridCandidates, cell, image, vertical, horizontal, mergedRegions, false, null);
        List<OpenCvSharp.Rect> splitRegions = [];
        foreach (OpenCvSharp.Rect region in mergedRegions)
        {
            // A region overlapping one already split is skipped, so the same pixels are never
            // split twice.
            if (splitRegions.Any(split => IntersectionArea(split, region) > 0))
            {
                continue;
            }
            // Each half gets the highest-scoring repair that SplitHalfIndex places there, and both
            // halves must be found.
            Candidate?[] halves = new Candidate?[2];
            for (int index = 0; index < halves.Length; index++)
            {
                halves[index] = repairs
                    .Where(candidate => SplitHalfIndex(candidate.Rect, region, cell) == index)
                    .OrderByDescending(candidate => candidate.Score)
                    .FirstOrDefault();
            }
            Candidate? first = halves[0];
            if (first is null)
            {
                continue;
            }
            Candidate? second = halves[1];
            if (second is null)
            {
                continue;
            }
            // A region taller than wide has its halves stacked vertically, so overlap is measured
            // along X and the gap along Y.
            bool stacked = region.Height > region.Width;
            OpenCvSharp.Rect firstRect = first.Rect;
            OpenCvSharp.Rect secondRect = second.Rect;
            int overlapStart = stacked ? Math.Max(firstRect.X, secondRect.X) : Math.Max(firstRect.Y, secondRect.Y);
            int overlapEnd = stacked ? Math.Min(firstRect.Right, secondRect.Right) : Math.Min(firstRect.Bottom, secondRect.Bottom);
            int gap = stacked ? secondRect.Y - firstRect.Bottom : secondRect.X - firstRect.Right;
            // The halves must share at least 85% of a cell on the cross axis and lie between 2 px
            // overlapping and 12% of a cell apart. Example: with cell 100, a first bottom of 100
            // and a second top of 104 give a gap of 4, which is accepted.
            if (overlapEnd - overlapStart < cell * 0.85 || gap < -2 || gap > cell * 0.12)
            {
                continue;
            }
            // The split line is the midpoint between the first half's last pixel and the second
            // half's first pixel. For 99 and 104 this is 101.5, which rounds to even as 102.
            int line = stacked ? RoundHalfToEven((firstRect.Bottom - 1 + secondRect.Y) / 2d) : RoundHalfToEven((firstRect.Right - 1 + secondRect.X) / 2d);
            // The boundary is checked along the shared span, trimmed by 3 px at each end.
            if (!HasSeparatingBoundary(image, stacked ? horizontal : vertical, stacked ? vertical : horizontal, line, overlapStart + 3, overlapEnd - 3, stacked, cell))
            {
                continue;
            }
            // Removes every raw candidate whose rectangle equals the region exactly.
            raw.RemoveAll(candidate => candidate.Rect == region);
            raw.Add(first);
            raw.Add(second);
            splitRegions.Add(region);
        }
        return splitRegions.Count > 0;
    }

    /// <summary>
    /// Returns 0 for the top or left half, 1 for the other half, and -1 for a rectangle that is not
    /// one card unit or lies outside the region by more than max(3, 16% of a cell). The half is
    /// picked by flooring the centre's offset along the long axis, doubled and divided by the
    /// region length. Example: region Y 0, height 200 and candidate centre 150 give floor(1.5) = 1.
    /// </summary>
    private static int SplitHalfIndex(OpenCvSharp.Rect candidate, OpenCvSharp.Rect region, double cell)
    {
        if (Math.Max(1, RoundHalfToEven(candidate.Width / cell)) != 1 || Math.Max(1, RoundHalfToEven(candidate.Height / cell)) != 1)
        {
            return -1;
        }
        double tolerance = Math.Max(3d, cell * 0.16);
        if (candidate.X < region.X - tolerance || candidate.Y < region.Y - tolerance || candidate.Right > region.Right + tolerance || candidate.Bottom > region.Bottom + tolerance)
        {
            return -1;
        }
        bool stacked = region.Height > region.Width;
        double center = stacked ? candidate.Y + (candidate.Height / 2d) : candidate.X + (candidate.Width / 2d);
        int origin = stacked ? region.Y : region.X;
        int length = stacked ? region.Height : region.Width;
        int index = (int)Math.Floor((center - origin) * 2d / length);
        return index is 0 or 1 ? index : -1;
    }

    /// <summary>
    /// Shifts one edge of proposed at a time by -4..-1 or 1..4 px, giving 32 variants. It keeps
    /// variants that stay inside the image, fit at least 0.85 and pass both exact checks, and
    /// returns the best one by the grid-repair score. On failure refined stays equal to proposed
    /// and support stays empty, which is what the return value tests.
    /// </summary>
    private static bool TryExactBorderlessCardRefinement(OpenCvSharp.Rect proposed, OpenCvSharp.Rect expected, double cell, Mat vertical, Mat horizontal, out OpenCvSharp.Rect refined, out double[] support)
    {
        refined = proposed;
        support = [];
        double best = double.NegativeInfinity;
        for (int edge = 0; edge < 4; edge++)
        {
            for (int delta = -4; delta <= 4; delta++)
            {
                if (delta == 0)
                {
                    continue;
                }
                // Edges 0 to 3 are left, right, top and bottom, and the default arm handles 3.
                OpenCvSharp.Rect candidate = edge switch
                {
                    0 => OpenCvSharp.Rect.FromLTRB(proposed.Left + delta, proposed.Top, proposed.Right, proposed.Bottom),
                    1 => OpenCvSharp.Rect.FromLTRB(proposed.Left, proposed.Top, proposed.Right + delta, proposed.Bottom),
                    2 => OpenCvSharp.Rect.FromLTRB(proposed.Left, proposed.Top + delta, proposed.Right, proposed.Bottom),
                    _ => OpenCvSharp.Rect.FromLTRB(proposed.Left, proposed.Top, proposed.Right, proposed.Bottom + delta),
                };
                if (candidate.Left < 0 || candidate.Top < 0 || candidate.Right > vertical.Width || candidate.Bottom > vertical.Height || candidate.Width <= 0 || candidate.Height <= 0 || CardUnitFit(candidate, cell) < 0.85)
                {
                    continue;
                }
                double[] edgeSupport = CardBoundarySupport(candidate, vertical, horizontal);
                if (!ExactBoundarySupport(edgeSupport))
                {
                    continue;
                }
                if (!ExactBoundaryScanlines(candidate, vertical, horizontal))
                {
                    continue;
                }
                double score = edgeSupport.Average() + (0.15 * CardUnitFit(candidate, cell)) - (0.05 * (Math.Abs(candidate.X - expected.X) + Math.Abs(candidate.Y - expected.Y)) / cell);
                if (score > best)
                {
                    best = score;
                    refined = candidate;
                    support = edgeSupport;
                }
            }
        }
        return support.Length > 0;
    }

    private static int[] CardBoundaryCandidates(Mat gradient, int center, int start, int end, int radius, bool rowBoundary)
    {
        int lineCount = rowBoundary ? gradient.Height : gradient.Width;
        int width = rowBoundary ? gradient.Width : gradient.Height;
        start = Math.Max(0, start);
        end = Math.Min(width, end);
        if (end <= start)
        {
            return [];
        }
        List<(int Line, double Score)> candidates = [];
        OpenCvSharp.Mat.UnsafeIndexer<byte> indexer = gradient.GetUnsafeGenericIndexer<byte>();
        for (int line = Math.Max(0, center - radius); line <= Math.Min(lineCount - 1, center + radius); line++)
        {
            int support = 0;
            for (int offset = start; offset < end; offset++)
            {
                if (indexer[rowBoundary ? line : offset, rowBoundary ? offset : line] >= 14)
                {
                    support++;
                }
            }
            double score = (double)support / (end - start);
            if (score >= 0.80)
            {
                candidates.Add((line, score - (0.12 * Math.Abs(line - center) / Math.Max(1, radius))));
            }
        }
        List<int> selected = [];
        foreach ((int Line, double Score) line in candidates.OrderByDescending(candidate => candidate.Score))
        {
            // A line within 1 px of one already selected is treated as the same edge and skipped,
            // so the two results differ by at least 2.
            if (selected.Any(existing => Math.Abs(existing - line.Line) <= 1))
            {
                continue;
            }
            selected.Add(line.Line);
            if (selected.Count == 2)
            {
                break;
            }
        }
        return [.. selected];
    }

    /// <summary>
    /// Passes when the weakest of the four side strengths is at least a quarter of the strongest,
    /// which rejects boxes with one faint side. Sides are sampled 3 px in from the corners, and
    /// four zero strengths also pass.
    /// </summary>
    private static bool ExactBoundaryScanlines(OpenCvSharp.Rect rect, Mat vertical, Mat horizontal)
    {
        double[] strengths =
        [
            BoundaryStrength(vertical, rect.X, rect.Y + 3, rect.Bottom - 3, rowBoundary: false),
            BoundaryStrength(vertical, rect.Right - 1, rect.Y + 3, rect.Bottom - 3, rowBoundary: false),
            BoundaryStrength(horizontal, rect.Y, rect.X + 3, rect.Right - 3, rowBoundary: true),
            BoundaryStrength(horizontal, rect.Bottom - 1, rect.X + 3, rect.Right - 3, rowBoundary: true),
        ];
        return strengths.Min() >= strengths.Max() * 0.25;
    }

    /// <summary>
    /// Looks for a straight interior edge in a rectangle wider or taller than 1.65 cells. Candidate
    /// lines start 0.35 cell in from each side and need 0.94 coverage. Pixels must reach MinFit
    /// times the weaker of the two matching outer sides.
    /// </summary>
    private static bool HasInteriorBoundaryLine(OpenCvSharp.Rect rect, Mat vertical, Mat horizontal, double cell)
    {
        double verticalThreshold = MinFit * Math.Min(BoundaryStrength(vertical, rect.X, rect.Y + 3, rect.Bottom - 3, rowBoundary: false), BoundaryStrength(vertical, rect.Right - 1, rect.Y + 3, rect.Bottom - 3, rowBoundary: false));
        double horizontalThreshold = MinFit * Math.Min(BoundaryStrength(horizontal, rect.Y, rect.X + 3, rect.Right - 3, rowBoundary: true), BoundaryStrength(horizontal, rect.Bottom - 1, rect.X + 3, rect.Right - 3, rowBoundary: true));
        if (rect.Width > cell * 1.65)
        {
            for (int column = RoundHalfToEven(rect.X + (cell * 0.35)); column <= RoundHalfToEven(rect.Right - (cell * 0.35)); column++)
            {
                if (BoundaryLineCoverage(vertical, horizontal, column, rect.Y + 3, rect.Bottom - 3, rowBoundary: false, verticalThreshold) >= 0.94)
                {
                    return true;
                }
            }
        }
        if (rect.Height > cell * 1.65)
        {
            for (int row = RoundHalfToEven(rect.Y + (cell * 0.35)); row <= RoundHalfToEven(rect.Bottom - (cell * 0.35)); row++)
            {
                if (BoundaryLineCoverage(horizontal, vertical, row, rect.X + 3, rect.Right - 3, rowBoundary: true, horizontalThreshold) >= 0.94)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the lower-quartile gradient along an edge. For each sample, the peak within 2 px
    /// across the line goes into a 256-bin histogram. The first value whose cumulative count
    /// reaches max(1, n/4) is returned. Example: with 40 samples, it is the smallest value at or
    /// below which at least 10 peaks lie. Using the peak lets an edge sit up to 2 px off center; an
    /// empty span returns 0.
    /// </summary>
    private static double BoundaryStrength(Mat gradient, int center, int start, int end, bool rowBoundary)
    {
        int lineCount = rowBoundary ? gradient.Height : gradient.Width;
        int length = rowBoundary ? gradient.Width : gradient.Height;
        start = Math.Max(0, start);
        end = Math.Min(length, end);
        if (end <= start)
        {
            return 0d;
        }
        // stackalloc keeps the per-call histogram off the heap, and 256 bins cover every byte
        // value.
        Span<int> histogram = stackalloc int[256];
        OpenCvSharp.Mat.UnsafeIndexer<byte> indexer = gradient.GetUnsafeGenericIndexer<byte>();
        for (int offset = start; offset < end; offset++)
        {
            byte peak = 0;
            for (int line = Math.Max(0, center - 2); line <= Math.Min(lineCount - 1, center + 2); line++)
            {
                peak = Math.Max(peak, indexer[rowBoundary ? line : offset, rowBoundary ? offset : line]);
            }
            histogram[peak]++;
        }
        int cumulative = 0;
        for (int value = 0; value < 256; value++)
        {
            cumulative += histogram[value];
            if (cumulative >= Math.Max(1, (end - start) / 4))
            {
                return value;
            }
        }
        return 0d;
    }

    /// <summary>
    /// Returns the fraction of samples on one line that reach max(14, threshold) and are at least
    /// 1.5 times the cross-direction gradient, so pixels where the other direction is comparably
    /// strong do not count. It returns 0 as soon as misses exceed floor(6% of the span). Example:
    /// 94 samples allow 5 misses, and the sixth returns 0.
    /// </summary>
    private static double BoundaryLineCoverage(Mat gradient, Mat crossGradient, int line, int start, int end, bool rowBoundary, double threshold)
    {
        int lineCount = rowBoundary ? gradient.Height : gradient.Width;
        int length = rowBoundary ? gradient.Width : gradient.Height;
        start = Math.Max(0, start);
        end = Math.Min(length, end);
        if (line < 0 || line >= lineCount || end <= start)
        {
            return 0d;
        }
        OpenCvSharp.Mat.UnsafeIndexer<byte> indexer = gradient.GetUnsafeGenericIndexer<byte>();
        OpenCvSharp.Mat.UnsafeIndexer<byte> crossIndexer = crossGradient.GetUnsafeGenericIndexer<byte>();
        int supported = 0;
        int misses = 0;
        // The 1e-09 keeps a product landing a hair below a whole number from flooring one lower.
        int allowedMisses = (int)Math.Floor(((end - start) * 0.06) + 1e-09);
        for (int offset = start; offset < end; offset++)
        {
            int row = rowBoundary ? line : offset;
            int column = rowBoundary ? offset : line;
            byte value = indexer[row, column];
            if (value >= Math.Max(14d, threshold) && value >= crossIndexer[row, column] * 1.5)
            {
                supported++;
            }
            else if (++misses > allowedMisses)
            {
                return 0d;
            }
        }
        return (double)supported / (end - start);
    }

    /// <summary>
    /// True when inner lies within outer grown by 2 px on every side.
    /// </summary>
    private static bool ContainsWithTolerance(OpenCvSharp.Rect outer, OpenCvSharp.Rect inner)
    {
        return inner.X >= outer.X - 2 && inner.Y >= outer.Y - 2 && inner.Right <= outer.Right + 2 && inner.Bottom <= outer.Bottom + 2;
    }

    /// <summary>
    /// Picks children inside parent with 2 px slack, largest first, skipping any child that
    /// overlaps one already picked; the parent itself is excluded by reference. Reports covered
    /// when at least three children fill half or more of the parent's area.
    /// </summary>
    private static bool IsCoveredByChildren(Candidate parent, List<Candidate> candidates)
    {
        List<Candidate> children = [];
        foreach (Candidate child in candidates
            .Where(candidate => !ReferenceEquals(candidate, parent) && ContainsWithTolerance(parent.Rect, candidate.Rect))
            .OrderByDescending(candidate => candidate.Rect.Width * candidate.Rect.Height))
        {
            if (children.All(existing => IntersectionArea(existing.Rect, child.Rect) == 0))
            {
                children.Add(child);
            }
        }
        if (children.Count >= 3)
        {
            return children.Sum(child => (double)child.Rect.Width * child.Rect.Height) >= (double)parent.Rect.Width * parent.Rect.Height * 0.5;
        }
        return false;
    }

    /// <summary>
    /// True when another candidate with a different rectangle contains this one within 2 px.
    /// Identical rectangles never suppress each other.
    /// </summary>
    private static bool IsContainedByOther(Candidate candidate, List<Candidate> candidates)
    {
        OpenCvSharp.Rect rect = candidate.Rect;
        return candidates.Any(other => !ReferenceEquals(other, candidate) && other.Rect != rect && ContainsWithTolerance(other.Rect, rect));
    }

    /// <summary>
    /// Removes candidates that sit exactly on the unit grid of a larger multi-unit candidate and
    /// pass HasNestedStackBoundaries. The rest are returned sorted by Y, X, width, height and
    /// source. A zero, negative or non-finite cell returns the input list itself, unsorted.
    /// </summary>
    private static List<Candidate> SuppressNestedStackCandidates(List<Candidate> candidates, double cell)
    {
        if (cell <= 0d || !double.IsFinite(cell))
        {
            return candidates;
        }
        int UnitArea(OpenCvSharp.Rect rect) => Math.Max(1, RoundHalfToEven(rect.Width / cell)) * Math.Max(1, RoundHalfToEven(rect.Height / cell));
        // Parents are processed largest unit area first. Ties are broken by pixel area, score,
        // position, size and source.
        Candidate[] parents = candidates
            .Where(candidate => UnitArea(candidate.Rect) > 1)
            .OrderByDescending(candidate => UnitArea(candidate.Rect))
            .ThenByDescending(candidate => (long)candidate.Rect.Width * candidate.Rect.Height)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Rect.Y)
            .ThenBy(candidate => candidate.Rect.X)
            .ThenBy(candidate => candidate.Rect.Width)
            .ThenBy(candidate => candidate.Rect.Height)
            .ThenBy(candidate => candidate.Source, StringComparer.Ordinal)
            .ToArray();
        Dictionary<Candidate, Candidate> assigned = new();
        foreach (Candidate parent in parents)
        {
            // A candidate already absorbed as a child cannot act as a parent.
            if (assigned.ContainsKey(parent))
            {
                continue;
            }
            // The parent is divided into rounded columns and rows of equal pitch, and child edges
            // are snapped to that grid. Example: cell 100 and a 200x100 parent at 0,0 give pitch
            // 100. A 98x99 child at 102,1 then snaps to columns 1..2 and rows 0..1, which is one
            // unit.
            int columns = Math.Max(1, RoundHalfToEven(parent.Rect.Width / cell));
            int rows = Math.Max(1, RoundHalfToEven(parent.Rect.Height / cell));
            double columnPitch = (double)parent.Rect.Width / columns;
            double rowPitch = (double)parent.Rect.Height / rows;
            foreach (Candidate child in candidates)
            {
                if (ReferenceEquals(child, parent) || assigned.ContainsKey(child) || CardUnitFit(child.Rect, cell) < MinFit)
                {
                    continue;
                }
                OpenCvSharp.Rect rect = child.Rect;
                int left = RoundHalfToEven((rect.X - parent.Rect.X) / columnPitch);
                int top = RoundHalfToEven((rect.Y - parent.Rect.Y) / rowPitch);
                int right = RoundHalfToEven((rect.Right - parent.Rect.X) / columnPitch);
                int bottom = RoundHalfToEven((rect.Bottom - parent.Rect.Y) / rowPitch);
                if (left < 0 || top < 0 || right > columns || bottom > rows || right <= left || bottom <= top)
                {
                    continue;
                }
                int units = (right - left) * (bottom - top);
                // The child must cover fewer units than the parent, and its snapped span must
                // equal its own rounded size, so a child straddling grid lines is rejected.
                if (units < columns * rows
                    && units == UnitArea(rect)
                    && right - left == Math.Max(1, RoundHalfToEven(rect.Width / cell))
                    && bottom - top == Math.Max(1, RoundHalfToEven(rect.Height / cell))
                    && HasNestedStackBoundaries(parent.Rect, rect, columns, rows, cell))
                {
                    // A child absorbed by an earlier, larger parent stays with that parent.
                    assigned[child] = parent;
                }
            }
        }
        return candidates
            .Where(candidate => !assigned.ContainsKey(candidate))
            .OrderBy(candidate => candidate.Rect.Y)
            .ThenBy(candidate => candidate.Rect.X)
            .ThenBy(candidate => candidate.Rect.Width)
            .ThenBy(candidate => candidate.Rect.Height)
            .ThenBy(candidate => candidate.Source, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Returns a new single-channel 8-bit Mat, owned by the caller, holding for each pixel the
    /// largest absolute Sobel response among the first three channels, so image needs at least
    /// three. The 16-bit signed pass keeps negative responses until ConvertScaleAbs takes the
    /// absolute value and saturates it to bytes.
    /// </summary>
    private static Mat MaxChannelSobel(Mat image, int dx, int dy)
    {
        using Mat gradient = new();
        using Mat absolute = new();
        Cv2.Sobel(image, gradient, MatType.CV_16S, dx, dy, 3, 1d, 0d, BorderTypes.Default);
        Cv2.ConvertScaleAbs(gradient, absolute, 1d, 0d);
        Mat[] channels = Cv2.Split(absolute);
        try
        {
            // The clone keeps the result alive after the split channels are disposed in finally.
            Mat result = channels[0].Clone();
            Cv2.Max(result, channels[1], result);
            Cv2.Max(result, channels[2], result);
            return result;
        }
        finally
        {
            foreach (Mat channel in channels)
            {
                channel.Dispose();
            }
        }
    }
}
