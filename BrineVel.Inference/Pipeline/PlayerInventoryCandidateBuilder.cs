/*
 * Turns one frame's detections into inventory item candidates for the player's panel. Build keeps
 * the most confident player panel and, inside it and left of any enemy panel, its section and item
 * boxes. It then drops item boxes that look like empty slots. In each section with at least two
 * usable item widths, it lays a lattice and adds textured cells that no model box covers.
 * SuppressGridDuplicates joins lattice cells with no grid line between them,
 * RemoveLowEvidenceBorders removes duplicates, and BuildNormalizedCandidates assigns ids, lattice
 * coordinates and relations. Every pixel test crops the same BGRA Mat.
 */
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;
using BrineVel.Recognition;
using OpenCvSharp;
using System.Collections.Immutable;
using Point = OpenCvSharp.Point;

namespace BrineVel.Inference.Pipeline;

internal static class PlayerInventoryCandidateBuilder
{
    /// <summary>
    /// Largest long-side to short-side ratio over all catalog items, computed once when the type
    /// initialises; IsSquareItemBox allows 25% more than this, so a catalog maximum of 2 admits
    /// boxes up to 2.5:1.
    /// </summary>
    private static readonly double MaxItemAspect = ItemDefinitionCatalog.Default.Items.Max(static item => Math.Max(item.Width, item.Height) / (double)Math.Min(item.Width, item.Height));
    /// <summary>
    /// Texture measurements of one lattice cell from Measure, used by Build to reject flat cells.
    /// </summary>
    private sealed record CellMetric(DetectionBounds Bounds, float StandardDeviation, float EdgeDensity);
    private sealed record AnchoredSupplementalGrid(float Cell, IReadOnlyList<YoloDetection> Candidates);
    /// <summary>
    /// A negative ClassIndex marks a box the model did not emit. BuildNormalizedCandidates reports
    /// any negative index as SupplementalGrid.
    /// </summary>
    private const int RawItemBoxClassIndex = -1;
    /// <summary>
    /// Ranks between detector boxes and RawItemBoxClassIndex boxes when RemoveLowEvidenceBorders
    /// orders boxes for deduplication.
    /// </summary>
    private const int SupplementalItemBoxClassIndex = -2;
    /// <summary>
    /// Share of a box's short side allowed as header inset in IsInsideSection.
    /// </summary>
    private const float LatticeToleranceRatio = 0.35f;
    /// <summary>
    /// Used both as the section-height share for the header inset in IsInsideSection and as the
    /// cell share of the largest gap IsNearLatticeNeighbour still treats as adjacent.
    /// </summary>
    private const float LatticeToleranceFactor = 0.12f;
    /// <summary>
    /// Boxes larger than this many cell areas become eligible for removal as multi-cell spans in
    /// RemoveLowEvidenceBorders; with a 90 px cell the limit is 11745 px².
    /// </summary>
    private const float SupplementalMaximumAreaRatio = 1.45f;

    /// <summary>
    /// Frame pixels are BGRA rows of stride bytes; width and height give the Mat size. An empty
    /// list is returned when no player panel was detected.
    /// </summary>
    public static IReadOnlyList<PlayerInventoryCandidate> Build(
        ReadOnlyMemory<byte> bgra,
        int width,
        int height,
        int stride,
        IReadOnlyList<YoloDetection> detections)
    {
        var player = detections
            .Where(static item => item.Name == "player_panel")
            .OrderByDescending(static item => item.Confidence)
            .FirstOrDefault();
        if (player is null) return [];

        // The enemy panel only counts if it starts past 55% of the player panel's width. Its left
        // edge becomes an x cutoff; with no such panel the cutoff is positive infinity and nothing
        // is cut.
        var enemyLeft = detections
            .Where(item => item.Name == "enemy_panel" && item.Bounds.Left >= player.Bounds.Left + player.Bounds.Width * 0.55f)
            .Select(static item => item.Bounds.Left)
            .DefaultIfEmpty(float.PositiveInfinity)
            .Min();
        // Contains tests only the centre of the inner box, so a section may stick out of the
        // player panel as long as its centre lies inside.
        var sections = detections.Where(item =>
            IsPlayerSection(item.Name) &&
            Contains(player.Bounds, item.Bounds) &&
            CenterX(item.Bounds) < enemyLeft).Select(static item => item.Bounds).ToArray();
        // Copy the raw frame once; every candidate check then crops this owned OpenCV source.
        var bytes = BgraMemory.GetArray(bgra, checked(stride * height));
        // The Mat uses the copied bytes with the given stride and is disposed when Build returns;
        // every crop below is a view into it.
        using var source = Mat.FromPixelData(height, width, MatType.CV_8UC4, bytes, stride);
        // Item boxes pass these filters in order. Each centre must lie in the player panel left of
        // the cutoff, and the box must have a plausible aspect ratio. It must also sit below its
        // section header, and it must not look like an empty slot; ordering by confidence only
        // fixes the list order.
        var raw = detections
            .Where(static item => item.Name == "item_box")
            .Where(item => Contains(player.Bounds, item.Bounds) && CenterX(item.Bounds) < enemyLeft)
            .Where(static item => IsSquareItemBox(item.Bounds))
            .Where(item => IsInsideSection(item.Bounds, sections))
            .OrderByDescending(static item => item.Confidence)
            .Where(item => !IsEmptySlot(source, item.Bounds))
            .ToList();
        // Deduplicates model boxes before the lattice pass, so new cells are tested against the
        // surviving boxes only.
        raw = RemoveLowEvidenceBorders(source, raw);
        var supplemental = new List<YoloDetection>();
        foreach (var section in sections)
        {
            // Item boxes are assigned to a section by centre, so one box can belong to several
            // overlapping sections.
            var sectionItems = raw.Where(item => Contains(section, item.Bounds)).ToArray();
            // Only short sides of 30 to 180 px feed the cell size; fewer than two such widths
            // leave the section without a lattice.
            var widths = sectionItems.Select(static item => Math.Min(item.Bounds.Width, item.Bounds.Height)).Where(static item => item is >= 30 and <= 180).ToArray();
            if (widths.Length < 2) continue;
            var cell = Median(widths);
            // Origins are circular medians of box edges modulo the cell, so they lie in [0, cell).
            // Adding multiples of the cell gives absolute lattice lines that fall on the observed
            // edges.
            var originY = Median(sectionItems.SelectMany(static item => new[] { item.Bounds.Top, item.Bounds.Bottom }), cell);
            var originX = Median(sectionItems.SelectMany(static item => new[] { item.Bounds.Left, item.Bounds.Right }), cell);
            var grid = new List<YoloDetection>();

            // Rows start at the lattice line at or above the section top and stop before a cell
            // would pass the section bottom by more than 1 px. For example, a top of 100 with
            // originY 20 and cell 80 gives row = floor(80 / 80) = 1, so the first row spans 100 to
            // 180.
            for (var row = (int)Math.Floor((section.Top - originY) / cell); originY + (row + 1) * cell <= section.Bottom + 1; row++)
            {
                for (var column = (int)Math.Floor((section.Left - originX) / cell); originX + (column + 1) * cell <= section.Right + 1; column++)
                {
                    var bounds = new DetectionBounds(originX + column * cell, originY + row * cell, originX + (column + 1) * cell, originY + (row + 1) * cell);
                    var center = ((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
                    // The floor at the left can place the first column left of the section, and
                    // such cells are skipped. Cells whose centre falls in no section or that reach
                    // into the header band are skipped too.
                    if (bounds.Left < section.Left - 1 || !IsInsideSectionBody(bounds, center, [section], cell)) continue;
                    // A cell that overlaps any model box by more than 5% of its own area is left
                    // to that box.
                    if (raw.Any(item => OverlapArea(bounds, item.Bounds) > bounds.Area * 0.05f)) continue;
                    var metric = Measure(source, bounds);
                    // A lattice cell is kept only if it shows texture (grey deviation at least 12
                    // and Canny edge share at least 3%) and does not pass the empty-slot test.
                    if (metric.StandardDeviation < 12 || metric.EdgeDensity < 0.03f || IsEmptySlot(source, bounds)) continue;
                    // Lattice cells get a fixed confidence of 0.5 and the negative index that
                    // later marks them as grid-made.
                    grid.Add(new YoloDetection(RawItemBoxClassIndex, "item_box", 0.5f, bounds));
                }
            }
            // Joins cells of this section that form one larger item before they are added to the
            // pool.
            supplemental.AddRange(SuppressGridDuplicates(source, grid, cell, section));
        }
        // The second pass sees model and lattice boxes together. Lattice boxes that run along a
        // model box's column are dropped, and model boxes win overlaps because they rank first.
        return BuildNormalizedCandidates(RemoveLowEvidenceBorders(source, raw
            .Concat(supplemental)
            .ToList()));
    }

    private static bool IsPlayerSection(string label) =>
        label is "backpack_section" or "rig_section" or "pocket_section" or "safe_box_section";

    /// <summary>
    /// Like IsInsideSection, but the cell size sets the tolerances. A centre outside every section
    /// gives false. The header inset is the smaller of half a cell and 18% of the section height,
    /// and the bottom may overshoot by 10% of a cell.
    /// </summary>
    private static bool IsInsideSectionBody(
        DetectionBounds bounds,
        (float X, float Y) center,
        IReadOnlyList<DetectionBounds> sections,
        float cell)
    {
        // With nested sections, the smallest one that holds the centre decides.
        var matches = sections
            .Where(candidate => Contains(center, candidate))
            .OrderBy(static candidate => candidate.Area)
            .ToArray();
        if (matches.Length == 0) return false;
        var section = matches[0];
        var headerInset = Math.Min(cell * 0.5f, section.Height * 0.18f);
        return bounds.Top >= section.Top + headerInset && bounds.Bottom <= section.Bottom + cell * 0.1f;
    }

    /// <summary>
    /// A box whose centre lies in no section is accepted. Otherwise its top must clear a header
    /// inset of min(0.35 × short side, 0.12 × section height). Its bottom may pass the section
    /// bottom by 10% of the short side; for a 90 px box in a 400 px section the inset is min(31.5,
    /// 48) = 31.5.
    /// </summary>
    private static bool IsInsideSection(DetectionBounds bounds, IReadOnlyList<DetectionBounds> sections)
    {
        var center = ((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
        var matches = sections
            .Where(candidate => Contains(center, candidate))
            .OrderBy(static candidate => candidate.Area)
            .ToArray();
        if (matches.Length == 0) return true;
        var section = matches[0];
        // Clamped to 1 so a degenerate box still gives a positive tolerance.
        var size = Math.Max(1, Math.Min(bounds.Width, bounds.Height));
        var headerInset = Math.Min(size * LatticeToleranceRatio, section.Height * LatticeToleranceFactor);
        return bounds.Top >= section.Top + headerInset && bounds.Bottom <= section.Bottom + size * 0.1f;
    }

    /// <summary>
    /// Deduplicates a mixed list of detector boxes (index ≥ 0) and grid boxes (negative index) in
    /// three stages: column-overlap filtering of grid boxes, removal of multi-cell spans, then
    /// greedy suppression.
    /// </summary>
    private static List<YoloDetection> RemoveLowEvidenceBorders(Mat image, List<YoloDetection> detections)
    {
        var widths = detections
            .Select(static item => Math.Min(item.Bounds.Width, item.Bounds.Height))
            .Where(static item => item is >= 45 and <= 160)
            .ToArray();
        // Reference cell is the median short side of boxes 45 to 160 px wide, or 90 px when there
        // are none.
        var cell = widths.Length == 0 ? 90 : Median(widths);
        // Detector boxes always pass; a grid box is dropped when it substantially shares a column
        // with any detector box.
        var modelled = detections
            .Where(candidate => candidate.ClassIndex >= 0 ||
                !detections.Any(item => item.ClassIndex >= 0 && OverlapsAlongColumn(candidate.Bounds, item.Bounds)))
            .ToList();
        // A box is dropped only if all three hold. It is larger than 1.45 cells, and it holds the
        // centres of two or more other boxes. For a detector box, only other detector boxes count.
        // It must also show an inner grid line at a cell division.
        var plausible = modelled
            .Where(item => !(item.Bounds.Area > cell * cell * SupplementalMaximumAreaRatio) ||
                modelled.Count(other => !ReferenceEquals(other, item) &&
                    (item.ClassIndex < 0 || other.ClassIndex >= 0) &&
                    Contains(item.Bounds, other.Bounds)) < 2 ||
                !HasInteriorGridLine(image, item.Bounds, cell))
            .ToList();

        var kept = new List<YoloDetection>();
        // Detector boxes come first, then index -2, then index -1. Within each rank larger boxes
        // come first, then higher confidence, so a merged multi-cell box is kept before its single
        // cells.
        foreach (var candidate in plausible
            .OrderByDescending(static item => item.ClassIndex < 0 ? (item.ClassIndex == SupplementalItemBoxClassIndex ? 1 : 0) : 2)
            .ThenByDescending(static item => item.Bounds.Area)
            .ThenByDescending(static item => item.Confidence))
        {
            // A candidate is rejected if a kept box covers 86% of it, or covers 72% of the smaller
            // of the two. It is also rejected if IsSameObservation matches them.
            if (!kept.Any(item =>
                IntersectionOverPrimary(item.Bounds, candidate.Bounds) >= 0.86f ||
                IntersectionOverSmaller(item.Bounds, candidate.Bounds) >= 0.72f ||
                IsSameObservation(item.Bounds, candidate.Bounds)))
            {
                kept.Add(candidate);
            }
        }
        return kept;
    }

    /// <summary>
    /// True when b covers at least 18% of a's area and the horizontal overlap is at least 70% of
    /// the narrower width. The vertical overlap must also be at least 18% of the shorter height, so
    /// b sits in the same column as a.
    /// </summary>
    private static bool OverlapsAlongColumn(DetectionBounds a, DetectionBounds b)
    {
        var overlap = OverlapArea(a, b);
        if (overlap <= 0) return false;
        var horizontalOverlap = Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left));
        var verticalOverlap = Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
        return overlap / Math.Max(1, a.Area) >= 0.18f &&
            horizontalOverlap / Math.Max(1, Math.Min(a.Width, b.Width)) >= 0.7f &&
            verticalOverlap / Math.Max(1, Math.Min(a.Height, b.Height)) >= 0.18f;
    }

    /// <summary>
    /// Checks the inner cell divisions implied by the box size. A box of 180 × 90 with a 90 px cell
    /// has 2 columns and 1 row, so only x = Left + 90 is tested. A box no larger than one cell
    /// tests nothing and gives false.
    /// </summary>
    private static bool HasInteriorGridLine(Mat source, DetectionBounds bounds, float cell)
    {
        var columns = Math.Max(1, (int)Math.Round(bounds.Width / cell));
        var rows = Math.Max(1, (int)Math.Round(bounds.Height / cell));
        for (var column = 1; column < columns; column++)
        {
            if (HasCoherentVerticalLine(source, bounds.Left + column * bounds.Width / columns, bounds.Top, bounds.Bottom)) return true;
        }
        for (var row = 1; row < rows; row++)
        {
            if (HasCoherentHorizontalLine(source, bounds.Top + row * bounds.Height / rows, bounds.Left, bounds.Right)) return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects non-finite or sub-4 px boxes; 'square' here means an aspect ratio no wider than the
    /// catalog allows.
    /// </summary>
    private static bool IsSquareItemBox(DetectionBounds bounds) =>
        float.IsFinite(bounds.Width) && float.IsFinite(bounds.Height) &&
        bounds.Width >= 4 && bounds.Height >= 4 &&
        Math.Max(bounds.Width, bounds.Height) / Math.Min(bounds.Width, bounds.Height) <= MaxItemAspect * 1.25;

    /// <summary>
    /// Circular medoid: maps each value to a residue in [0, period) and returns the residue with
    /// the smallest sum of wrap-around distances. With period 80 and values 79, 1 and 2 the sums
    /// are 5, 3 and 4, so 1 is returned. Callers pass non-empty sequences.
    /// </summary>
    private static float Median(IEnumerable<float> values, float period)
    {
        var residues = values.Select(value => (value % period + period) % period).ToArray();
        return residues.MinBy(candidate => residues.Sum(residue =>
            Math.Min(Math.Abs(residue - candidate), period - Math.Abs(residue - candidate))));
    }

    /// <summary>
    /// Distance from value to the nearest lattice line origin + k × period, in [0, period / 2].
    /// </summary>
    private static float CircularDistance(float value, float origin, float period)
    {
        var residue = ((value - origin) % period + period) % period;
        return Math.Min(residue, period - residue);
    }

    /// <summary>
    /// Ordinary median that averages the middle pair for even counts. An empty input would index
    /// out of range, so callers check for at least one value first.
    /// </summary>
    private static float Median(IEnumerable<float> values)
    {
        var array = values.ToArray();
        Array.Sort(array);
        return array.Length % 2 is 0
            ? (array[array.Length / 2 - 1] + array[array.Length / 2]) / 2f
            : array[array.Length / 2];
    }

    /// <summary>
    /// Linear interpolation between neighbouring sorted values. With 21 values, percentile 0.05
    /// gives index 1.0 and returns the second value exactly.
    /// </summary>
    private static double Percentile(byte[] sortedData, double percentile)
    {
        var index = ((sortedData.Length - 1) * percentile);
        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);
        return sortedData[lower] + (sortedData[upper] - sortedData[lower]) * (index - lower);
    }

    private static float CenterX(DetectionBounds d) => (d.Left + d.Right) / 2;
    /// <summary>
    /// Tests only whether the centre of inner lies in outer, not full containment.
    /// </summary>
    private static bool Contains(DetectionBounds outer, DetectionBounds inner) => Contains(((inner.Left + inner.Right) / 2, (inner.Top + inner.Bottom) / 2), outer);
    private static bool Contains((float X, float Y) point, DetectionBounds bounds) => point.X >= bounds.Left && point.X <= bounds.Right && point.Y >= bounds.Top && point.Y <= bounds.Bottom;
    /// <summary>
    /// Share of b's area that a covers; callers pass the box whose coverage is tested second.
    /// </summary>
    private static float IntersectionOverPrimary(DetectionBounds a, DetectionBounds b) => OverlapArea(a, b) / Math.Max(1, b.Area);

    private static float IntersectionOverSmaller(DetectionBounds a, DetectionBounds b) =>
        OverlapArea(a, b) / Math.Max(1, Math.Min(a.Area, b.Area));

    /// <summary>
    /// Two boxes count as the same object when the smaller area is at least 65% of the larger.
    /// Their centres must also be within 0.42 of the smallest side, and the overlap at least 62% of
    /// the smaller area.
    /// </summary>
    private static bool IsSameObservation(DetectionBounds a, DetectionBounds b)
    {
        var areaRatio = Math.Min(a.Area, b.Area) / Math.Max(1, Math.Max(a.Area, b.Area));
        var size = Math.Max(1, Math.Min(Math.Min(a.Width, a.Height), Math.Min(b.Width, b.Height)));
        var dx = (a.Left + a.Right - b.Left - b.Right) / 2;
        var dy = (a.Top + a.Bottom - b.Top - b.Bottom) / 2;
        var normalizedCenterDistance = Math.Sqrt(dx * dx + dy * dy) / size;
        return areaRatio >= 0.65f && normalizedCenterDistance <= 0.42 && IntersectionOverSmaller(a, b) >= 0.62f;
    }

    private static float OverlapArea(DetectionBounds a, DetectionBounds b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) *
        Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    /// <summary>
    /// Tests whether the inset interior of a box is a quiet, low-contrast empty slot.
    /// </summary>
    private static bool IsEmptySlot(Mat source, DetectionBounds bounds)
    {
        // Coordinates are clamped to the image, so a box partly outside the frame is judged on its
        // visible part only.
        var left = Math.Clamp((int)Math.Round(bounds.Left), 0, source.Width);
        var right = Math.Clamp((int)Math.Round(bounds.Right), 0, source.Width);
        var top = Math.Clamp((int)Math.Round(bounds.Top), 0, source.Height);
        var bottom = Math.Clamp((int)Math.Round(bounds.Bottom), 0, source.Height);
        // Visible parts under 30 px on either side are never called empty.
        if (right - left < 30 || bottom - top < 30) return false;
        // The inset drops the slot border; for a 90 px box it is max(6, 8) = 8, leaving a 74 px
        // square.
        var inset = Math.Max(6, (int)(Math.Min(right - left, bottom - top) * 0.09f));
        if (right - left <= inset * 2 || bottom - top <= inset * 2) return false;
        using var crop = new Mat(source, new OpenCvSharp.Rect(left + inset, top + inset, right - left - inset * 2, bottom - top - inset * 2));
        using var gray = new Mat();
        Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
        byte[] sorted;
        gray.GetArray(out sorted);
        Array.Sort(sorted);
        var low = Percentile(sorted, 0.05);
        var high = Percentile(sorted, 0.95);

        Cv2.MeanStdDev(gray, out _, out var standardDeviation);
        // Empty means low grey deviation and a 5th to 95th percentile spread under 24, so one
        // outlier pixel cannot make a flat slot look busy.
        return standardDeviation.Val0 < 11 && high - low < 24;
    }

    /// <summary>
    /// Crops the interior with an inset of 6% of the short side (at least 3 px). Grey deviation and
    /// the share of Canny edge pixels are measured there. A crop with no interior returns zeros,
    /// which Build's thresholds then reject.
    /// </summary>
    private static CellMetric Measure(Mat source, DetectionBounds bounds)
    {
        var left = Math.Clamp((int)Math.Round(bounds.Left), 0, source.Width);
        var right = Math.Clamp((int)Math.Round(bounds.Right), 0, source.Width);
        var top = Math.Clamp((int)Math.Round(bounds.Top), 0, source.Height);
        var bottom = Math.Clamp((int)Math.Round(bounds.Bottom), 0, source.Height);
        var inset = Math.Max(3, (int)Math.Round(Math.Min(bounds.Width, bounds.Height) * 0.06f));
        if (right - left <= inset * 2 || bottom - top <= inset * 2) return new(bounds, 0, 0);

        using var crop = new Mat(source, new OpenCvSharp.Rect(left + inset, top + inset, right - left - inset * 2, bottom - top - inset * 2));
        using var gray = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
        Cv2.Canny(gray, edges, 35, 110);
        Cv2.MeanStdDev(gray, out _, out var standardDeviation);
        // Canny writes 0 or 255, so mean / 255 is the share of edge pixels.
        var edgeDensity = Cv2.Mean(edges).Val0 / 255.0;
        return new(bounds, (float)standardDeviation.Val0, (float)edgeDensity);
    }

    /// <summary>
    /// Looks for a grid line across a 13 px strip centred on x, trimmed at top and bottom by 8% of
    /// its height (at least 4 px). A strip too small to measure counts as a line, so it never
    /// causes a merge.
    /// </summary>
    private static bool HasCoherentVerticalLine(Mat source, float x, float top, float bottom, bool grayscale = false)
    {
        var lineX = (int)Math.Round(x);
        var yStart = Math.Clamp((int)Math.Round(top), 0, source.Height);
        var yEnd = Math.Clamp((int)Math.Round(bottom), 0, source.Height);
        var verticalInset = Math.Max(4, (int)Math.Round((yEnd - yStart) * 0.08));
        var xStart = Math.Max(0, lineX - 6);
        var xEnd = Math.Min(source.Width, lineX + 7);
        if (xEnd - xStart < 3 || yEnd - yStart <= verticalInset * 2) return true;

        using var crop = new Mat(source, new OpenCvSharp.Rect(xStart, yStart + verticalInset, xEnd - xStart, yEnd - yStart - verticalInset * 2));
        using var gray = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
        Cv2.Canny(gray, edges, 35, 110);
        var edgeDensity = Cv2.Mean(edges).Val0 / 255.0;

        gray.GetArray(out byte[] data);
        var variation = 0.0;
        var variationCount = 0;
        for (var py = 0; py < gray.Height; py++)
        {
            for (var px = 0; px < gray.Width - 1; px++)
            {
                // Mean absolute difference between horizontally adjacent grey pixels, a measure of
                // texture across the strip.
                variation += Math.Abs(data[py * gray.Width + px + 1] - data[py * gray.Width + px]);
                variationCount++;
            }
        }
        var interiorAdjacencyVariation = variationCount == 0 ? 0 : variation / variationCount;

        var columnMean = new double[gray.Width];
        var columnSpread = new double[gray.Width];
        for (var px = 0; px < gray.Width; px++)
        {
            var sum = 0.0;
            var sumSquares = 0.0;
            for (var py = 0; py < gray.Height; py++)
            {
                var value = data[py * gray.Width + px];
                sum += value;
                sumSquares += value * value;
            }

            columnMean[px] = sum / gray.Height;
            columnSpread[px] = Math.Sqrt(Math.Max(0, sumSquares / gray.Height - columnMean[px] * columnMean[px]));
        }

        var maximumInteriorEdgeStep = 0.0;
        for (var px = 0; px < gray.Width - 1; px++)
        {
            // Only column pairs that are each fairly uniform top to bottom (spread at most 18)
            // count, so a step between their means suggests a straight vertical line rather than
            // item art.
            if (Math.Max(columnSpread[px], columnSpread[px + 1]) > 18) continue;
            maximumInteriorEdgeStep = Math.Max(maximumInteriorEdgeStep, Math.Abs(columnMean[px + 1] - columnMean[px]));
        }
        // Boundary contrast averages the B, G and R differences between the left and right 3 px
        // bands of the colour crop.
        var bandWidth = Math.Min(3, crop.Width / 2);
        using var start = new Mat(crop, new OpenCvSharp.Rect(0, 0, bandWidth, crop.Height));
        using var end = new Mat(crop, new OpenCvSharp.Rect(crop.Width - bandWidth, 0, bandWidth, crop.Height));
        var startMean = Cv2.Mean(start);
        var endMean = Cv2.Mean(end);
        var boundaryContrast = (Math.Abs(startMean.Val0 - endMean.Val0) + Math.Abs(startMean.Val1 - endMean.Val1) + Math.Abs(startMean.Val2 - endMean.Val2)) / 3;

        // With grayscale set, a line needs a clear column step or a colour change on a smooth,
        // low-edge strip. Without it any single cue is enough, so HasInteriorGridLine finds lines
        // more readily than the merge passes do.
        return grayscale
            ? maximumInteriorEdgeStep >= 7 || (boundaryContrast >= 8 && edgeDensity < 0.12 && interiorAdjacencyVariation < 10)
            : maximumInteriorEdgeStep >= 7 || edgeDensity >= 0.16 || interiorAdjacencyVariation >= 4 || boundaryContrast >= 8;
    }

    /// <summary>
    /// Mirror of HasCoherentVerticalLine for a 13 px high strip centred on y. Rows replace columns,
    /// and the strip is trimmed left and right by 8% of its width.
    /// </summary>
    private static bool HasCoherentHorizontalLine(Mat source, float y, float left, float right, bool grayscale = false)
    {
        var lineY = (int)Math.Round(y);
        var xStart = Math.Clamp((int)Math.Round(left), 0, source.Width);
        var xEnd = Math.Clamp((int)Math.Round(right), 0, source.Width);
        var xInset = Math.Max(4, (int)Math.Round((xEnd - xStart) * 0.08));
        var yStart = Math.Max(0, lineY - 6);
        var yEnd = Math.Min(source.Height, lineY + 7);
        if (yEnd - yStart < 3 || xEnd - xStart <= xInset * 2) return true;

        using var crop = new Mat(source, new OpenCvSharp.Rect(xStart + xInset, yStart, xEnd - xStart - xInset * 2, yEnd - yStart));
        using var gray = new Mat();
        using var edges = new Mat();
        Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
        Cv2.Canny(gray, edges, 35, 110);
        var edgeDensity = Cv2.Mean(edges).Val0 / 255.0;

        gray.GetArray(out byte[] data);
        var variation = 0.0;
        var variationCount = 0;
        for (var py = 0; py < gray.Height - 1; py++)
        {
            for (var px = 0; px < gray.Width; px++)
            {
                variation += Math.Abs(data[(py + 1) * gray.Width + px] - data[py * gray.Width + px]);
                variationCount++;
            }
        }
        var interiorAdjacencyVariation = variationCount == 0 ? 0 : variation / variationCount;

        var rowMean = new double[gray.Height];
        var rowSpread = new double[gray.Height];
        for (var py = 0; py < gray.Height; py++)
        {
            var sum = 0.0;
            var sumSquares = 0.0;
            for (var px = 0; px < gray.Width; px++)
            {
                var value = data[py * gray.Width + px];
                sum += value;
                sumSquares += value * value;
            }

            rowMean[py] = sum / gray.Width;
            rowSpread[py] = Math.Sqrt(Math.Max(0, sumSquares / gray.Width - rowMean[py] * rowMean[py]));
        }

        var maximumInteriorEdgeStep = 0.0;
        for (var py = 0; py < gray.Height - 1; py++)
        {
            if (Math.Max(rowSpread[py], rowSpread[py + 1]) > 18) continue;
            maximumInteriorEdgeStep = Math.Max(maximumInteriorEdgeStep, Math.Abs(rowMean[py + 1] - rowMean[py]));
        }
        var bandHeight = Math.Min(3, crop.Height / 2);
        using var start = new Mat(crop, new OpenCvSharp.Rect(0, 0, crop.Width, bandHeight));
        using var end = new Mat(crop, new OpenCvSharp.Rect(0, crop.Height - bandHeight, crop.Width, bandHeight));
        var startMean = Cv2.Mean(start);
        var endMean = Cv2.Mean(end);
        var boundaryContrast = (Math.Abs(startMean.Val0 - endMean.Val0) + Math.Abs(startMean.Val1 - endMean.Val1) + Math.Abs(startMean.Val2 - endMean.Val2)) / 3;

        return grayscale
            ? maximumInteriorEdgeStep >= 7 || (boundaryContrast >= 8 && edgeDensity < 0.12 && interiorAdjacencyVariation < 10)
            : maximumInteriorEdgeStep >= 7 || edgeDensity >= 0.16 || interiorAdjacencyVariation >= 4 || boundaryContrast >= 8;
    }

    /// <summary>
    /// Order and ids follow SortGrid (top, then left), so the same boxes get the same candidate-NNN
    /// ids. No boxes gives an empty list.
    /// </summary>
    private static IReadOnlyList<PlayerInventoryCandidate> BuildNormalizedCandidates(
        IReadOnlyList<YoloDetection> detections,
        float? cell = null,
        float? originX = null,
        float? originY = null)
    {
        var itemBoxes = SortGrid(detections);
        if (itemBoxes.Count == 0) return [];

        var widths = itemBoxes.Select(static detection => Math.Min(detection.Bounds.Width, detection.Bounds.Height))
            .Where(static width => width is >= 45 and <= 160)
            .ToArray();
        // Cell and origins default to the median short side (90 px if none is 45 to 160 px) and
        // the circular medians of box edges.
        var canonicalCell = cell ?? (widths.Length == 0 ? 90 : Median(widths));
        var canonicalOriginX = originX ?? Median(itemBoxes.SelectMany(static detection => new[] { detection.Bounds.Left, detection.Bounds.Right }), canonicalCell);
        var canonicalOriginY = originY ?? Median(itemBoxes.SelectMany(static detection => new[] { detection.Bounds.Top, detection.Bounds.Bottom }), canonicalCell);
        var stableIds = Enumerable.Range(0, itemBoxes.Count)
            .Select(static index => $"candidate-{index:D3}")
            .ToArray();

        var candidates = new List<PlayerInventoryCandidate>(itemBoxes.Count);
        for (var index = 0; index < itemBoxes.Count; index++)
        {
            var detection = itemBoxes[index];

            var spatialRelations = ImmutableArray.CreateBuilder<CandidateSpatialRelation>();
            for (var other = 0; other < itemBoxes.Count; other++)
            {
                if (other == index) continue;
                var otherBounds = itemBoxes[other].Bounds;
                var overlap = OverlapArea(detection.Bounds, otherBounds);
                var referenceArea = Math.Max(1, Math.Min(detection.Bounds.Area, otherBounds.Area));
                if (overlap > 0)
                {
                    // Contains means 95% of the other box lies inside this one, and ContainedBy is
                    // the reverse; any other overlap is Overlap.
                    var kind = IntersectionOverPrimary(detection.Bounds, otherBounds) >= 0.95f
                        ? InventoryCandidateRelationKind.Contains
                        : IntersectionOverPrimary(otherBounds, detection.Bounds) >= 0.95f
                            ? InventoryCandidateRelationKind.ContainedBy
                            : InventoryCandidateRelationKind.Overlap;
                    spatialRelations.Add(new CandidateSpatialRelation(stableIds[other], kind, overlap / referenceArea));
                    continue;
                }
                // Boxes that do not overlap are tested for lattice adjacency; each match adds an
                // Adjacent relation with strength 1.
                if (IsNearLatticeNeighbour(detection.Bounds, otherBounds, canonicalCell)) spatialRelations.Add(new CandidateSpatialRelation(stableIds[other], InventoryCandidateRelationKind.Adjacent, 1));
            }

            // Origins are residues below one cell, so these are absolute lattice indices. A box
            // with Left 215, originX 35, cell 90 and width 180 gets column 2 and spans 2 cells.
            var column = (int)Math.Round((detection.Bounds.Left - canonicalOriginX) / canonicalCell);
            var row = (int)Math.Round((detection.Bounds.Top - canonicalOriginY) / canonicalCell);
            var cells = Math.Max(1, (int)Math.Round(detection.Bounds.Width / canonicalCell));
            var rows = Math.Max(1, (int)Math.Round(detection.Bounds.Height / canonicalCell));
            // The fingerprint records lattice position and span, so boxes on the same cells share
            // it.
            var fingerprint = $"physical-{column}-{row}-{cells}x{rows}";
            candidates.Add(new PlayerInventoryCandidate(
                detection,
                new CandidateGenerationEvidence(
                    stableIds[index],
                    fingerprint,
                    detection.Bounds,
                    detection.ClassIndex < 0 ? InventoryCandidateOrigin.SupplementalGrid : InventoryCandidateOrigin.Detector,
                    column,
                    row,
                    cells,
                    rows,
                    spatialRelations.ToImmutable())));
        }
        return candidates;
    }

    /// <summary>
    /// Adjacent means a gap of at most 12% of a cell on one axis, with overlap of at least half the
    /// smaller extent on the other. With a 90 px cell that allows a gap up to 10.8 px.
    /// </summary>
    private static bool IsNearLatticeNeighbour(DetectionBounds a, DetectionBounds b, float cell)
    {
        var horizontalGap = Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right));
        var verticalGap = Math.Max(0, Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom));
        var horizontalOverlap = Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left));
        var verticalOverlap = Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
        return (horizontalGap <= cell * LatticeToleranceFactor && verticalOverlap >= Math.Min(a.Height, b.Height) * 0.5f)
            || (verticalGap <= cell * LatticeToleranceFactor && horizontalOverlap >= Math.Min(a.Width, b.Width) * 0.5f);
    }

    /// <summary>
    /// Merges touching grid cells of one section that are not separated by a
    /// visible grid line, first along rows and then along columns.
    /// </summary>
    private static IReadOnlyList<YoloDetection> SuppressGridDuplicates(
        Mat source,
        IReadOnlyList<YoloDetection> candidates,
        float cell,
        DetectionBounds section)
    {
        if (candidates.Count < 2) return SortGrid(candidates);

        // Union-find over candidate indices; Find halves paths as it walks, and Union makes the
        // first root the parent.
        var parent = Enumerable.Range(0, candidates.Count).ToArray();
        int Find(int index)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }

        void Union(int firstIndex, int secondIndex)
        {
            firstIndex = Find(firstIndex);
            secondIndex = Find(secondIndex);
            if (firstIndex != secondIndex) parent[secondIndex] = firstIndex;
        }

        // Row merges skip any pair with a top within half a cell of the section top, so header
        // content does not join cells.
        var boundary = section.Top + cell * 0.5f;
        for (var a = 0; a < candidates.Count; a++)
        {
            for (var b = a + 1; b < candidates.Count; b++)
            {
                var first = candidates[a].Bounds;
                var second = candidates[b].Bounds;
                if (Math.Min(first.Top, second.Top) < boundary) continue;
                // Same row and touching mean tops, bottoms and the shared edge agree within 2 px.
                var sameRow = Math.Abs(first.Top - second.Top) <= 2 && Math.Abs(first.Bottom - second.Bottom) <= 2;
                var horizontallyTouching = Math.Min(Math.Abs(first.Right - second.Left), Math.Abs(second.Right - first.Left)) <= 2;
                if (!sameRow || !horizontallyTouching) continue;
                // If first's right edge meets second's left edge, the seam is first.Right;
                // otherwise second lies to the left and its right edge is the seam.
                var sharedEdge = Math.Abs(first.Right - second.Left) <= 2 ? first.Right : second.Right;
                if (!HasCoherentVerticalLine(source, sharedEdge, Math.Max(first.Top, second.Top), Math.Min(first.Bottom, second.Bottom), true)) Union(a, b);
            }
        }

        // Each group becomes one box spanning its members, with the lowest index and highest
        // confidence. Because union-find links pairs transitively, a run of three seamless cells
        // becomes one strip.
        var suppressed = candidates.Select((candidate, index) => (candidate, index))
            .GroupBy(item => Find(item.index), item => item.candidate)
            .Select(group => new YoloDetection(
                group.Min(item => item.ClassIndex),
                "item_box",
                group.Max(item => item.Confidence),
                new DetectionBounds(
                    group.Min(item => item.Bounds.Left),
                    group.Min(item => item.Bounds.Top),
                    group.Max(item => item.Bounds.Right),
                    group.Max(item => item.Bounds.Bottom))))
            .ToArray();
        if (suppressed.Length < 2) return SortGrid(suppressed);

        // Find and Union use the parent variable, so a new array here starts the column pass from
        // merged row boxes.
        parent = Enumerable.Range(0, suppressed.Length).ToArray();
        for (var a = 0; a < suppressed.Length; a++)
        {
            for (var b = a + 1; b < suppressed.Length; b++)
            {
                var first = suppressed[a].Bounds;
                var second = suppressed[b].Bounds;
                // Column merges need matching left and right edges within 2 px. A merged row strip
                // joins only another strip of the same width.
                var sameColumn = Math.Abs(first.Left - second.Left) <= 2 && Math.Abs(first.Right - second.Right) <= 2;
                var verticallyTouching = Math.Min(Math.Abs(first.Bottom - second.Top), Math.Abs(second.Bottom - first.Top)) <= 2;
                if (!sameColumn || !verticallyTouching) continue;
                var sharedEdge = Math.Abs(first.Bottom - second.Top) <= 2 ? first.Bottom : second.Bottom;
                if (!HasCoherentHorizontalLine(source, sharedEdge, Math.Max(first.Left, second.Left), Math.Min(first.Right, second.Right), true)) Union(a, b);
            }
        }

        return suppressed.Select((candidate, index) => (candidate, index))
            .GroupBy(item => Find(item.index), item => item.candidate)
            .Select(static group => new YoloDetection(
                group.Min(item => item.ClassIndex),
                "item_box",
                group.Max(item => item.Confidence),
                new DetectionBounds(
                    group.Min(item => item.Bounds.Left),
                    group.Min(item => item.Bounds.Top),
                    group.Max(item => item.Bounds.Right),
                    group.Max(item => item.Bounds.Bottom))))
            .OrderBy(static detection => detection.Bounds.Top)
            .ThenBy(static detection => detection.Bounds.Left)
            .ToArray();
    }

    /// <summary>
    /// Orders by top, then left, giving row-major reading order.
    /// </summary>
    private static IReadOnlyList<YoloDetection> SortGrid(IEnumerable<YoloDetection> candidates) =>
        candidates.OrderBy(static detection => detection.Bounds.Top).ThenBy(static detection => detection.Bounds.Left).ToArray();
}
