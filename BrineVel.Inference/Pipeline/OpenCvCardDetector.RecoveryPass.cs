/*
 * Finds multi-cell item rectangles from gradient line evidence, including ones that overlap the
 * reserved rectangles. DetectRecoveryDiagnostics takes vertical and horizontal lines from the
 * gx/gy gradients and turns their crossings into top-left and bottom-right corner hotspots. It
 * pairs those corners into rectangles and filters them by size, coverage, border support,
 * connectivity and overlap with the reserved rectangles. In compact mode, repair passes then add
 * candidates built from reserved rectangles, such as RepairCellWide, which bridges two aligned
 * one-cell-thick reservations across a gap. Kept candidates are chosen greedily by area and
 * returned in reading order, with the reserved indices they replace.
 */
using System.Diagnostics;
using BrineVel.Recognition;
using BrineVel.Recognition.Pipeline;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    internal static OpenCvRecoveryDiagnostics DetectRecoveryDiagnostics(
        Mat image,
        Mat edges,
        Mat gx,
        Mat gy,
        double cell,
        IReadOnlyList<Rect> reserved,
        bool compactRecoveryDiagnostics = false,
        double verticalRecoveryScale = 1,
        double horizontalRecoveryScale = 1)
    {
        var started = Stopwatch.GetTimestamp();
        var pairAttempts = 0;
        var compact = new CompactRecoveryWork(0, 0, 0, false);
        var smallCell = new CompactRecoveryWork(0, 0, 0, false);
        var contentRejected = 0;
        var boundaryRejected = 0;
        var connectivityRejected = 0;
        // A cell below 16 px or a non-finite cell ends the pass before any line extraction, giving
        // an empty result with every count at zero.
        if (!double.IsFinite(cell) || cell < 16)
            return Result([], 0, 0, 0, 0, false);

        // The collectors exist only in compact mode; RepairAffine below dereferences the exact
        // pair with "!", so it may only run when compactRecoveryDiagnostics is true.
        var exactVertical = compactRecoveryDiagnostics ? new CompactLineCollector() : null;
        var exactHorizontal = compactRecoveryDiagnostics ? new CompactLineCollector() : null;
        var extendedVertical = compactRecoveryDiagnostics && cell < CompactRecoveryMaximumCell
            ? new CompactLineCollector { IncludeExtendedSpans = true }
            : null;
        var extendedHorizontal = compactRecoveryDiagnostics && cell < CompactRecoveryMaximumCell
            ? new CompactLineCollector { IncludeExtendedSpans = true }
            : null;
        // Swapping gx and gy and the final flag makes the same routine yield horizontal lines;
        // each line carries an Axis position and a From..To span along it.
        var vertical = Lines(gx, gy, cell, false, exactVertical, extendedVertical);
        var horizontal = Lines(gy, gx, cell, true, exactHorizontal, extendedHorizontal);
        var lineCount = vertical.Count + horizontal.Count;
        // Too many lines means the evidence is too fragmented to pair, so the pass returns empty
        // with its final flag set instead of doing quadratic work.
        if (lineCount > 2048)
            return Result([], lineCount, 0, 0, 0, true);

        // The tolerance grows with cell size but never drops below 3 px; for example cell = 100
        // gives Step(6), while cell = 40 gives Step(2.4), raised to 3.
        var tolerance = Math.Max(3, Step(cell * 0.06));
        var openHotspots = new HashSet<Point>();
        var closedHotspots = new HashSet<Point>();
        var convergingHotspots = new HashSet<Point>();
        foreach (var verticalLine in vertical)
        foreach (var horizontalLine in horizontal)
        {
            // The break on the next line assumes horizontal lines are ordered by Axis ascending,
            // so once one lies below the vertical line's span, no later line can cross it.
            if (horizontalLine.Axis < verticalLine.From - tolerance) continue;
            if (horizontalLine.Axis > verticalLine.To + tolerance) break;
            if (verticalLine.Axis < horizontalLine.From - tolerance || verticalLine.Axis > horizontalLine.To + tolerance) continue;
            // A crossing sits at the vertical line's X and the horizontal line's Y; every crossing
            // is counted as converging, even when it falls inside a reserved rectangle.
            var hotspot = new Point(verticalLine.Axis, horizontalLine.Axis);
            convergingHotspots.Add(hotspot);
            if (Reserved(hotspot, reserved, tolerance)) continue;
            var closedSlotLength = cell * 0.8;
            // Both lines running at least 0.8 cell right and down marks a possible top-left
            // corner; running 0.8 cell left and up marks a bottom-right corner, and one crossing
            // can be both.
            if (horizontalLine.To - hotspot.X >= closedSlotLength && verticalLine.To - hotspot.Y >= closedSlotLength) openHotspots.Add(hotspot);
            if (hotspot.X - horizontalLine.From >= closedSlotLength && hotspot.Y - verticalLine.From >= closedSlotLength) closedHotspots.Add(hotspot);
            if (openHotspots.Count + closedHotspots.Count > 2048)
                return Result([], lineCount, openHotspots.Count + closedHotspots.Count, 0, 0, true);
        }
        var convergingHotspotCount = convergingHotspots.Count;

        // Structural merges crossings within 3 px and returns them ordered by Y then X, which the
        // height break in the pairing loop depends on.
        var topLeftHotspots = Structural(openHotspots);
        var bottomRightHotspots = Structural(closedHotspots);
        var rawFound = new List<Candidate>();
        var replacements = new Dictionary<Rect, int[]>();
        var fits = new List<(Rect Rect, double Fit)>();
        var described = new Dictionary<Rect, Candidate>();
        var rectangles = 0;
        var replacedRejected = 0;
        foreach (var origin in topLeftHotspots)
        foreach (var hotspot in bottomRightHotspots)
        {
            // The compact pairing must also be bounded on fragmented non-rectangular evidence.
            if (++pairAttempts > CompactRecoveryMaximumPairAttempts)
                return Result([], lineCount, convergingHotspotCount, rectangles, replacedRejected, true);
            var height = hotspot.Y - origin.Y + 1;
            if (height < cell * 0.8) continue;
            // Bottom-right hotspots come in ascending Y, so once height passes 8.2 cells every
            // later one is taller too; with cell = 40, heights run only from 32 to 328 px.
            if (height > cell * 8.2) break;
            var width = hotspot.X - origin.X + 1;
            if (width < cell * 0.8 || width > cell * 8.2) continue;
            var rect = new Rect(origin.X, origin.Y, width, height);
            var fit = ItemCoverage(rect, cell);
            var columns = Math.Max(1, Step(width / cell));
            var rows = Math.Max(1, Step(height / cell));
            // A rectangle is dropped if its background coverage is too low or it has more than 7
            // excess cells. It is also dropped if it covers over 22% of the image, or its longest
            // side exceeds 65% of the shorter image side.
            if (fit < ItemBackgroundFillMinimum || ExcessCells(rect) > 7 ||
                (double)width * height > (double)image.Width * image.Height * 0.22 ||
                Math.Max(width, height) > Math.Min(image.Width, image.Height) * 0.65) continue;
            var replaced = new List<int>();
            for (var index = 0; index < reserved.Count; index++)
                if (Overlaps(rect, reserved[index], cell)) replaced.Add(index);
            if (replaced.Count > 0)
            {
                // Outside compact mode any overlap with a reservation rejects the rectangle; in
                // compact mode every overlapped reservation must pass IsPureReservation.
                if (!compactRecoveryDiagnostics || replaced.Any(index => !IsPureReservation(reserved[index], rect, cell, edges, gx, gy)))
                {
                    replacedRejected++;
                    continue;
                }
            }

            // All four sides must lie on a detected line within tolerance that spans the side's
            // full length, checked by binary search in BorderSupported.
            if (!BorderSupported(vertical, rect.X, rect.Y, rect.Bottom - 1, tolerance) ||
                !BorderSupported(vertical, rect.Right - 1, rect.Y, rect.Bottom - 1, tolerance) ||
                !BorderSupported(horizontal, rect.Y, rect.X, rect.Right - 1, tolerance) ||
                !BorderSupported(horizontal, rect.Bottom - 1, rect.X, rect.Right - 1, tolerance))
                continue;
            if (++rectangles > CompactRecoveryMaximumCandidates)
                return Result([], lineCount, convergingHotspotCount, rectangles, replacedRejected, true);
            // Every border-supported rectangle, single-cell ones included, is recorded in fits,
            // but only multi-cell rectangles can become found candidates below.
            fits.Add((rect, fit));
            if (columns * rows > 1)
            {
                // The connectivity test rejects a rectangle whose cells are cut apart by interior
                // separators, such as two adjacent items whose outer corners happen to pair.
                if (!IsConnectedItem(rect, columns, rows, cell, gx, gy))
                {
                    connectivityRejected++;
                    continue;
                }
                var found = Classify(rect, fit);
                if (found is not null)
                {
                    if (IsDividedItem(rect, columns, rows, cell, gx, gy) ||
                        HasNestedFrame(rect, cell, gx, gy))
                    {
                        connectivityRejected++;
                        continue;
                    }
                    if (replaced.Any(NotReservation))
                    {
                        replacedRejected++;
                        continue;
                    }
                    rawFound.Add(found);
                    // The replaced reserved indices are kept under the rectangle so
                    // ReplacedIndices can report them if this candidate survives selection.
                    replacements[rect] = replaced.ToArray();
                }
            }
        }
        if (compactRecoveryDiagnostics)
        {
            // The repair passes run in this order and append to rawFound and replacements in
            // place, so later passes see the candidates earlier ones added.
            RepairCellWide(rawFound, replacements, reserved, cell, image, edges, gx, gy);
            RepairSideOpen(rawFound, replacements, reserved, cell, image, edges, gx, gy);
            RepairReserved(rawFound, replacements, reserved, cell, image, edges, gx, gy, verticalRecoveryScale, horizontalRecoveryScale);
            compact = RepairAffine(rawFound, replacements, reserved, cell, image, edges, gx, gy,
                vertical, horizontal, exactVertical!, exactHorizontal!, false);
            // The extended collectors exist only when cell is below CompactRecoveryMaximumCell, so
            // this second affine pass covers small cells only.
            if (extendedVertical is not null && extendedHorizontal is not null)
                smallCell = RepairAffine(rawFound, replacements, reserved, cell, image, edges, gx, gy,
                    vertical, horizontal, extendedVertical, extendedHorizontal, true);
        }
        var independent = fits
            .Where(item => IsIndependentCandidate(item.Rect, image, edges, gx, gy))
            .Select(item => described.GetValueOrDefault(item.Rect) is { } full && full.Rect == item.Rect
                ? full with { Fit = item.Fit }
                : Describe(item.Rect, item.Fit, image, edges, gx, gy, HasContent(item.Rect)))
            .OfType<Candidate>()
            .ToList();
        // Only candidates passing IsCommittedReplacementOrientation are kept before selection, so
        // repaired candidates are filtered here too.
        rawFound = rawFound
            .Where(IsCommittedReplacementOrientation)
            .ToList();
        var selected = new List<Candidate>();
        // Greedy selection by area, then fit, then position keeps the largest candidate and drops
        // any later one overlapping a kept one by more than 0.35, so ties resolve the same way on
        // each run.
        foreach (var next in rawFound.OrderByDescending(item => (long)item.Rect.Width * item.Rect.Height)
                     .ThenByDescending(item => item.Fit)
                     .ThenBy(item => item.Rect.X)
                     .ThenBy(item => item.Rect.Y))
            if (!selected.Any(kept => OverlapRatio(kept.Rect, next.Rect) > 0.35)) selected.Add(next);
        var result = selected.OrderBy(item => item.Rect.Y).ThenBy(item => item.Rect.X)
            .Select(item => item.Member)
            .ToArray();
        // ReplacedIndices is the sorted, de-duplicated union of reserved indices replaced by the
        // selected candidates only; indices tied to discarded candidates are not reported.
        return Result(result, lineCount, convergingHotspotCount, rectangles, replacedRejected, false) with
        {
            ReplacedIndices = selected.SelectMany(item => replacements!.GetValueOrDefault(item.Rect)).Distinct().Order().ToArray(),
        };
    }

    /// <summary>
    /// Pairs each reservation with every earlier one and, when both are one-cell-thick strips on
    /// the same row or column with a gap, tries the box spanning both as a single item.
    /// </summary>
    private static void RepairCellWide(List<Candidate> selected, Dictionary<Rect, int[]> replacements, IReadOnlyList<Rect> reserved, double cell, Mat image, Mat edges, Mat gx, Mat gy)
    {
        var repaired = new List<(Candidate Candidate, int[] Replaced)>();
        var seen = selected.Select(item => item.Rect).ToHashSet();
        var pairAttempts = 0;
        var bridges = 0;
        for (var index = 0; index < reserved.Count; index++)
        {
            for (var otherIndex = 0; otherIndex < index; otherIndex++)
            {
                // Hitting this cap or the 128-bridge cap returns before the append loop at the
                // end, so nothing found in this call is added.
                if (++pairAttempts > CompactRecoveryMaximumCandidates) return;
                var declared = reserved[index];
                var other = reserved[otherIndex];
                var tolerance = Math.Max(2, Step(cell * 0.08));
                // Horizontal strips must both be at least 1.8 cells wide, have a height within 12%
                // of one cell, and share top and bottom edges within tolerance; the vertical case
                // mirrors this on the other axis.
                var horizontal = declared.Width >= cell * 1.8 && other.Width >= cell * 1.8 && Math.Abs(declared.Height / cell - 1) <= 0.12 && Math.Abs(other.Height / cell - 1) <= 0.12 && Math.Abs(declared.Y - other.Y) <= tolerance && Math.Abs(declared.Bottom - other.Bottom) <= tolerance;
                var vertical = declared.Height >= cell * 1.8 && other.Height >= cell * 1.8 && Math.Abs(declared.Width / cell - 1) <= 0.12 && Math.Abs(other.Width / cell - 1) <= 0.12 && Math.Abs(declared.X - other.X) <= tolerance && Math.Abs(declared.Right - other.Right) <= tolerance;
                if (!horizontal && !vertical) continue;
                // The gap runs between the near edges; for example, with cell = 40, strips at X
                // 0..80 and 120..200 give a gap of 40, one cell, inside the 0.5 to 3.2 range.
                var gap = horizontal ? Math.Max(declared.X, other.X) - Math.Min(declared.Right, other.Right) : Math.Max(declared.Y, other.Y) - Math.Min(declared.Bottom, other.Bottom);
                if (gap < cell * 0.5 || gap > cell * 3.2) continue;
                var bounds = Rect.FromLTRB(Math.Min(declared.X, other.X), Math.Min(declared.Y, other.Y), Math.Max(declared.Right, other.Right), Math.Max(declared.Bottom, other.Bottom));
                var columns = Math.Max(1, Step(bounds.Width / cell));
                var rows = Math.Max(1, Step(bounds.Height / cell));
                var fit = ItemCoverage(bounds, cell);
                // The bridged box must be one cell thick and 3 to 7 cells long; the example above
                // spans 200 px, so Step(5) gives 5 columns and 1 row.
                if (Math.Min(columns, rows) != 1 || Math.Max(columns, rows) < 3 || Math.Max(columns, rows) > 7) continue;
                if (fit < ItemBackgroundFillMinimum || ExcessCells(bounds) > 7 || (double)bounds.Width * bounds.Height > (double)image.Width * image.Height * 0.22 || Math.Max(bounds.Width, bounds.Height) > Math.Min(image.Width, image.Height) * 0.65) continue;
                // The seen set is seeded with the rectangles already found, so a bridge matching
                // an existing candidate or an earlier bridge is skipped.
                if (!seen.Add(bounds)) continue;
                if (++bridges > 128) return;
                var absorbed = new List<int>();
                var unconfirmed = false;
                for (var coveredIndex = 0; coveredIndex < reserved.Count; coveredIndex++)
                {
                    var covered = reserved[coveredIndex];
                    if (!Overlaps(bounds, covered, cell)) continue;
                    // Each reservation touching the box must be a partial, cell-aligned line
                    // inside it with boundary evidence; one failure rejects the whole bridge.
                    if (!EntireReservedLine(bounds, covered, columns, rows, cell) ||
                        !ConfirmReservedLine(bounds, covered, columns, rows, cell, gx, gy))
                    {
                        unconfirmed = true;
                        break;
                    }
                    absorbed.Add(coveredIndex);
                }
                // At least two absorbed reservations are needed, so a bridge must merge fragments
                // rather than rename one reservation.
                if (unconfirmed || absorbed.Count < 2 || !Occupied(image, edges, bounds)) continue;
                var responses = SideResponses(bounds, gx, gy);
                // The edge checks stop 3 px short of each end of a side, leaving out the corners.
                if (!StrongSides(responses) || !Bordered(bounds, gx, gy) ||
                    !ContinuousEdge(image, gx, gy, bounds.X, bounds.Y + 3, bounds.Bottom - 3, false, cell) ||
                    !ContinuousEdge(image, gx, gy, bounds.Right - 1, bounds.Y + 3, bounds.Bottom - 3, false, cell) ||
                    !ContinuousEdge(image, gy, gx, bounds.Y, bounds.X + 3, bounds.Right - 3, true, cell) ||
                    !ContinuousEdge(image, gy, gx, bounds.Bottom - 1, bounds.X + 3, bounds.Right - 3, true, cell) ||
                    !IsConnectedItem(bounds, columns, rows, cell, gx, gy) ||
                    IsDividedItem(bounds, columns, rows, cell, gx, gy) ||
                    HasNestedFrame(bounds, cell, gx, gy))
                    continue;
                // The candidate's score is the mean of its four side responses, and it is stored
                // with the indices it absorbed.
                repaired.Add((new Candidate(bounds, responses.Average(), "grid-gap-fragment-repair", responses)
                {
                    Fit = fit,
                    HasContent = true,
                }, absorbed.ToArray()));
            }
        }
        foreach (var (candidate, replaced) in repaired)
        {
            selected.Add(candidate);
            replacements[candidate.Rect] = replaced;
        }
    }

    /// <summary>
    /// Tests whether covered lies inside bounds within tolerance, fits the bounds' cell grid, and
    /// fills some but not all of its cells.
    /// </summary>
    private static bool EntireReservedLine(Rect bounds, Rect covered, int columns, int rows, double cell)
    {
        var tolerance = Math.Max(2, Step(cell * 0.06));
        if (covered.X < bounds.X - tolerance || covered.Y < bounds.Y - tolerance || covered.Right > bounds.Right + tolerance || covered.Bottom > bounds.Bottom + tolerance ||
            ItemCoverage(covered, cell) < ItemBackgroundFillMinimum || !CellAligned(bounds, covered, columns, rows, cell)) return false;
        var width = (double)bounds.Width / columns;
        var height = (double)bounds.Height / rows;
        // Cell indices come from offsets divided by the cell width; with bounds 200 px wide and 5
        // columns, covered at X 120..200 spans columns 3 to 5, two of five cells.
        var minX = Step((covered.X - bounds.X) / width); var maxX = Step((covered.Right - bounds.X) / width);
        var minY = Step((covered.Y - bounds.Y) / height); var maxY = Step((covered.Bottom - bounds.Y) / height);
        return minX >= 0 && minY >= 0 && maxX <= columns && maxY <= rows && maxX > minX && maxY > minY && (maxX - minX) * (maxY - minY) < columns * rows;
    }

    /// <summary>
    /// Needs grid-line evidence at each side of covered that lies inside the box; sides on the
    /// box's outer edge need none.
    /// </summary>
    private static bool ConfirmReservedLine(Rect bounds, Rect covered, int columns, int rows, double cell, Mat gx, Mat gy)
    {
        var width = (double)bounds.Width / columns;
        var height = (double)bounds.Height / rows;
        var minX = Step((covered.X - bounds.X) / width);
        var maxX = Step((covered.Right - bounds.X) / width);
        var minY = Step((covered.Y - bounds.Y) / height);
        var maxY = Step((covered.Bottom - bounds.Y) / height);
        // A reservation spanning the whole grid confirms nothing, since there is no inner boundary
        // to check.
        if (minX <= 0 && maxX >= columns && minY <= 0 && maxY >= rows) return false;
        return (minX == 0 || InteriorBoundary(covered.X, bounds.X + Step(minX * width), covered.Y, covered.Bottom, false, gx, gy, cell)) &&
               (maxX == columns || InteriorBoundary(covered.Right - 1, bounds.X + Step(maxX * width), covered.Y, covered.Bottom, false, gx, gy, cell)) &&
               (minY == 0 || InteriorBoundary(covered.Y, bounds.Y + Step(minY * height), covered.X, covered.Right, true, gx, gy, cell)) &&
               (maxY == rows || InteriorBoundary(covered.Bottom - 1, bounds.Y + Step(maxY * height), covered.X, covered.Right, true, gx, gy, cell));
    }

    /// <summary>
    /// Checks that the cells of bounds form one item: no interior grid line may be separated along
    /// its whole length, and all cells must be reachable from (0, 0).
    /// </summary>
    private static bool IsConnectedItem(Rect bounds, int columns, int rows, double cell, Mat gx, Mat gy)
    {
        var vertical = new Dictionary<(int Column, int Row), bool>();
        var horizontal = new Dictionary<(int Row, int Column), bool>();
        // A column boundary separated in every row splits the item into two, so it fails early
        // without the flood fill.
        for (var column = 0; column + 1 < columns; column++)
            if (Enumerable.Range(0, rows).All(row => Separated(column, row, false)))
                return false;
        for (var row = 0; row + 1 < rows; row++)
            if (Enumerable.Range(0, columns).All(column => Separated(column, row, true)))
                return false;

        // Breadth-first flood fill from the top-left cell, stepping only across boundaries that
        // HasSeparator did not mark.
        var visited = new HashSet<(int Column, int Row)> { (0, 0) };
        var pending = new Queue<(int Column, int Row)>(); pending.Enqueue((0, 0));
        while (pending.TryDequeue(out var item))
        {
            var (column, row) = item;
            if (column + 1 < columns && !Separated(column, row, false)) Visit(column + 1, row);
            if (row + 1 < rows && !Separated(column, row, true)) Visit(column, row + 1);
            if (column > 0 && !Separated(column - 1, row, false)) Visit(column - 1, row);
            if (row > 0 && !Separated(column, row - 1, true)) Visit(column, row - 1);
        }
        return visited.Count == columns * rows;

        // Results are memoised per boundary, because the early checks and the flood fill ask about
        // the same boundaries; (column, row, false) is the line between column and column + 1 in
        // that row, and true is the line below that row.
        bool Separated(int column, int row, bool horizontalLine)
        {
            var known = horizontalLine ? horizontal : vertical;
            if (!known.TryGetValue((column, row), out var separated))
                known[(column, row)] = separated = HasSeparator(bounds, columns, rows, column, row, horizontalLine, cell, gx, gy);
            return separated;
        }

        void Visit(int column, int row)
        {
            if (visited.Add((column, row))) pending.Enqueue((column, row));
        }
    }

    /// <summary>
    /// Sorts by Y then X and keeps the first of any points within 3 px of each other on both axes.
    /// </summary>
    private static Point[] Structural(IEnumerable<Point> hotspots)
    {
        var result = new List<Point>();
        foreach (var hotspot in hotspots.OrderBy(item => item.Y).ThenBy(item => item.X))
        {
            var duplicate = false;
            // Points are sorted by Y, so the backward scan can stop at the first kept point more
            // than 3 px above; only kept points are compared, so chains of close points do not
            // merge transitively.
            for (var index = result.Count - 1; index >= 0 && result[index].Y >= hotspot.Y - 3; index--)
                if (Math.Abs(result[index].X - hotspot.X) <= 3) { duplicate = true; break; }
            if (!duplicate) result.Add(hotspot);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Reports an inner line parallel to a border, a frame drawn inside the rectangle, that is
    /// nearly as strong as the weaker of the two matching borders.
    /// </summary>
    private static bool HasNestedFrame(Rect rect, double cell, Mat gx, Mat gy)
    {
        // Each baseline scales the weaker of two opposite border responses by
        // ItemBackgroundFillMinimum, so one strong side cannot raise the bar.
        var xBaseline = ItemBackgroundFillMinimum * Math.Min(EdgeResponse(gx, rect.X, rect.Y + 3, rect.Bottom - 3, false), EdgeResponse(gx, rect.Right - 1, rect.Y + 3, rect.Bottom - 3, false));
        var yBaseline = ItemBackgroundFillMinimum * Math.Min(EdgeResponse(gy, rect.Y, rect.X + 3, rect.Right - 3, true), EdgeResponse(gy, rect.Bottom - 1, rect.X + 3, rect.Right - 3, true));
        // Insets run from max(5, 0.1 cell) up to just below 0.35 cell; with cell = 40 that is 5
        // through 13 px from each side.
        for (var inset = Math.Max(5, Step(cell * 0.1)); inset < Step(cell * 0.35); inset++)
        {
            if (MaximumLocalCoverage(gy, gx, rect.Y + inset, rect.X + 3, rect.Right - 3, true, yBaseline) >= 0.94 ||
                MaximumLocalCoverage(gy, gx, rect.Bottom - 1 - inset, rect.X + 3, rect.Right - 3, true, yBaseline) >= 0.94 ||
                MaximumLocalCoverage(gx, gy, rect.X + inset, rect.Y + 3, rect.Bottom - 3, false, xBaseline) >= 0.94 ||
                MaximumLocalCoverage(gx, gy, rect.Right - 1 - inset, rect.Y + 3, rect.Bottom - 3, false, xBaseline) >= 0.94)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Counts as overlap only when the intersection exceeds the tolerance on both axes, so
    /// rectangles that touch or share a shared edge do not overlap.
    /// </summary>
    private static bool Overlaps(Rect rect, Rect other, double cell)
    {
        var tolerance = Math.Max(2, Step(cell * 0.06));
        return Math.Min(rect.Right, other.Right) - Math.Max(rect.X, other.X) > tolerance &&
               Math.Min(rect.Bottom, other.Bottom) - Math.Max(rect.Y, other.Y) > tolerance;
    }

    /// <summary>
    /// A hotspot is reserved only when strictly inside a reservation shrunk by tolerance, so
    /// corners on or near its border stay usable.
    /// </summary>
    private static bool Reserved(Point hotspot, IReadOnlyList<Rect> reserved, int tolerance)
    {
        for (var index = 0; index < reserved.Count; index++)
        {
            var rect = reserved[index];
            if (hotspot.X > rect.X + tolerance && hotspot.X < rect.Right - tolerance &&
                hotspot.Y > rect.Y + tolerance && hotspot.Y < rect.Bottom - tolerance)
                return true;
        }
        return false;
    }

    private static bool OverlapsAny(Rect rect, IReadOnlyList<Rect> reserved, double cell)
    {
        for (var index = 0; index < reserved.Count; index++)
            if (Overlaps(rect, reserved[index], cell)) return true;
        return false;
    }

    /// <summary>
    /// The binary search finds the first line with Axis at least axis minus tolerance, which
    /// requires lines ordered by Axis ascending.
    /// </summary>
    private static bool BorderSupported(List<GridLine> lines, int axis, int from, int to, int tolerance)
    {
        var low = 0;
        var high = lines.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (lines[middle].Axis < axis - tolerance) low = middle + 1;
            else high = middle;
        }
        // Every line within tolerance of the axis is tried; one line whose span covers from..to
        // within tolerance is enough.
        for (var index = low; index < lines.Count && lines[index].Axis <= axis + tolerance; index++)
            if (lines[index].From <= from + tolerance && lines[index].To >= to - tolerance) return true;
        return false;
    }
}
