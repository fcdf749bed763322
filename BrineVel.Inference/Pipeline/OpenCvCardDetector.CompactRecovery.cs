/*
 * Recovers small card rectangles that the main detector missed, using short grid-line segments.
 * CollectCompactSpan scans thin bands of a card-sized area for line peaks and stores them in a
 * shared CompactLineCollector, whose scan count and Exhausted flag carry over between calls.
 * AddProvenanceRecovery later pairs those lines with the collected grid lines into parallel card
 * edges. It finds the two crossing edges, probing the images through FindMany when needed, and
 * puts each rectangle through geometry, cell-mapping and stroke checks. Accepted cards go into
 * candidates and recoveredCellsByRect, and the returned CompactRecoveryWork reports counters and
 * whether a work budget ran out.
 */
using BrineVel.Core.Diagnostics;
using BrineVel.Inference.Models;
using OpenCvSharp;
using System.Collections.Concurrent;

namespace BrineVel.Inference.Pipeline;

public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    /// <summary>
    /// Runs over both orientations, so a card can come from a pair of horizontal or of vertical
    /// lines. Any budget exit returns with zero added and leaves candidates and
    /// recoveredCellsByRect untouched, so cards found before the limit are dropped.
    /// </summary>
    private static CompactRecoveryWork AddProvenanceRecovery(
        List<Candidate> candidates,
        Dictionary<Rect, int[]> recoveredCellsByRect,
        IReadOnlyList<Rect> cellsAt100Percent,
        double cell,
        Mat gray,
        Mat horizontalOpen,
        Mat verticalOpen,
        Mat gradient,
        List<GridLine> horizontalCollectedLines,
        List<GridLine> verticalCollectedLines,
        CompactLineCollector horizontalCompactLinesToScan,
        CompactLineCollector verticalCompactLinesToScan,
        bool smallCellPass = false)
    {
        // Endpoint tolerance grows with cell size but never drops below 3 px; for example, cell 40
        // gives 3 and cell 100 gives 8.
        var tolerance = Math.Max(3, RoundToInt(cell * 0.08));
        // If either collector hit its limit during collection, its line set is incomplete, so
        // recovery stops at once and reports the budget as hit.
        if (horizontalCompactLinesToScan.Exhausted || verticalCompactLinesToScan.Exhausted)
            return new CompactRecoveryWork(0, 0, 0, true);
        // Sorting by Axis is what lets the inner pair loop break once the spacing grows too large.
        var horizontalLines = horizontalCompactLinesToScan.Lines.Concat(horizontalCollectedLines)
            .Distinct()
            .OrderBy(line => line.Axis)
            .ThenBy(line => line.From)
            .ToList();
        var verticalLines = verticalCompactLinesToScan.Lines.Concat(verticalCollectedLines)
            .Distinct()
            .OrderBy(line => line.Axis)
            .ThenBy(line => line.From)
            .ToList();
        var recoveredCards = new List<(Candidate Candidate, int[] RecoveredCells)>();
        var accepted = new HashSet<Rect>();
        var pairChecks = 0;
        var slotChecks = 0;
        var examined = 0;
        // With false, horizontal lines are paired as a card's top and bottom; with true, vertical
        // lines are paired as its left and right, and the other direction supplies the crossing
        // ends.
        foreach (var verticalOrientation in new[] { false, true })
        {
            // Keeps lines whose length rounds to 0, 1 or 2 cells; with cell 40, length 70 (1.75)
            // is kept and 110 (2.75, rounding to 3) is dropped.
            var lines = (verticalOrientation ? verticalLines : horizontalLines)
                .Where(line => Math.Abs(RoundToInt(line.Length / cell) - 1) <= 1)
                .ToArray();
            var primary = verticalOrientation ? horizontalLines : verticalLines;
            for (var i = 0; i < lines.Length; i++)
            {
                for (var j = i + 1; j < lines.Length; j++)
                {
                    // Caps pairings at 32768 per call, so a dense line set cannot make the
                    // quadratic loop unbounded.
                    if (++pairChecks > 32768) return new CompactRecoveryWork(pairChecks, examined, 0, true);
                    var a = lines[i];
                    var b = lines[j];
                    if (b.Axis - a.Axis < cell * 0.8) continue;
                    // Because lines are ordered by Axis, every later j lies even farther away, so
                    // the inner loop can stop here.
                    if (b.Axis - a.Axis > cell * 2.2) break;
                    var nearStart = Math.Max(a.From, b.From);
                    var nearEnd = Math.Min(a.To, b.To);
                    var alignedParallelEnds = Math.Abs(a.From - b.From) <= tolerance && Math.Abs(a.To - b.To) <= tolerance;
                    // In the small-cell pass, one segment may sit inside the other when their
                    // overlap spans about 2 to 3 cells, not only when their ends match.
                    var nestedEnds = smallCellPass &&
                                                  nearEnd - nearStart >= cell * 1.8 &&
                                                  nearEnd - nearStart <= cell * 3.2 &&
                                                  ((a.From >= b.From - tolerance && a.To <= b.To + tolerance) ||
                                                   (b.From >= a.From - tolerance && b.To <= a.To + tolerance));
                    if (!alignedParallelEnds && !nestedEnds) continue;
                    GridLine[] firstEnds;
                    GridLine[] secondEnds;
                    if (smallCellPass)
                    {
                        // The overlap is shrunk or widened by the tolerance at each end to bound
                        // how many cells the interior can hold; a pair whose minimum exceeds its
                        // maximum cannot form a valid card.
                        var exactLength = nearEnd - nearStart + 1 - 2 * tolerance;
                        var largestLength = nearEnd - nearStart + 1 + 2 * tolerance;
                        var exactBetween = b.Axis - a.Axis + 1;
                        var minInterior = RoundToInt((verticalOrientation ? exactLength : exactBetween) / cell);
                        var maxInterior = RoundToInt((verticalOrientation ? exactBetween : largestLength) / cell);
                        if (minInterior > maxInterior) continue;
                        var primaryArea = verticalOrientation
                            ? Rect.FromLTRB(nearStart + tolerance, a.Axis, nearEnd - tolerance + 1, b.Axis + 1)
                            : Rect.FromLTRB(a.Axis, nearStart + tolerance, b.Axis + 1, nearEnd - tolerance + 1);
                        // Skips pairs whose enclosed area an existing candidate already covers, so
                        // the small-cell pass spends no probes on found cards.
                        var representedByPrimary = false;
                        foreach (var primaryCandidate in candidates)
                            if (Covered(primaryArea, primaryCandidate.Rect, cell)) { representedByPrimary = true; break; }
                        if (representedByPrimary) continue;
                    }
                    // Crossing ends must sit within tolerance of each overlap end and must span
                    // from edge a to edge b.
                    firstEnds = primary.Where(line => Math.Abs(line.Axis - nearStart) <= tolerance && line.From <= a.Axis + tolerance && line.To >= b.Axis - tolerance).ToArray();
                    secondEnds = primary.Where(line => Math.Abs(line.Axis - nearEnd) <= tolerance && line.From <= a.Axis + tolerance && line.To >= b.Axis - tolerance).ToArray();
                    // A close pair (at most 1.2 cells apart) with an overlap near 3 cells gets
                    // every image-probed line added at both ends, giving more end combinations to
                    // try.
                    if (smallCellPass && b.Axis - a.Axis <= cell * 1.2
                                      && nearEnd - nearStart >= cell * 2.8 && nearEnd - nearStart <= cell * 3.2)
                    {
                        firstEnds = firstEnds.Concat(FindMany(verticalOrientation ? verticalOpen : gradient, verticalOrientation ? gradient : verticalOpen, nearStart, a.Axis, b.Axis, !verticalOrientation, cell, true)).Distinct().ToArray();
                        secondEnds = secondEnds.Concat(FindMany(verticalOrientation ? verticalOpen : gradient, verticalOrientation ? gradient : verticalOpen, nearEnd, a.Axis, b.Axis, !verticalOrientation, cell, true)).Distinct().ToArray();
                    }
                    else if (firstEnds.Length > 0 && secondEnds.Length == 0) secondEnds = FindMany(verticalOrientation ? verticalOpen : gradient, verticalOrientation ? gradient : verticalOpen, nearEnd, a.Axis, b.Axis, !verticalOrientation, cell);
                    else if (secondEnds.Length > 0 && firstEnds.Length == 0) firstEnds = FindMany(verticalOrientation ? verticalOpen : gradient, verticalOrientation ? gradient : verticalOpen, nearStart, a.Axis, b.Axis, !verticalOrientation, cell);
                    foreach (var first in firstEnds)
                    {
                        foreach (var second in secondEnds)
                        {
                            // Only the small-cell pass counts end combinations against
                            // CompactRecoveryMaximumScans.
                            if (smallCellPass && ++slotChecks > CompactRecoveryMaximumScans)
                                return new CompactRecoveryWork(pairChecks, examined, 0, true);
                            var cardRect = verticalOrientation
                                ? Rect.FromLTRB(first.Axis, a.Axis, second.Axis + 1, b.Axis + 1)
                                : Rect.FromLTRB(a.Axis, first.Axis, b.Axis + 1, second.Axis + 1);
                            // The accepted set removes the same rectangle when it is reached again
                            // from another pair or orientation.
                            if (!accepted.Add(cardRect)) continue;
                            // Grid size is the rectangle rounded to whole cells, at least 1; for
                            // example, 82x41 px with cell 40 gives 2 columns and 1 row, so 2
                            // expected cells.
                            var columns = Math.Max(1, RoundToInt(cardRect.Width / cell));
                            var rows = Math.Max(1, RoundToInt(cardRect.Height / cell));
                            var expectedCells = columns * rows;
                            var fit = SquareFit(cardRect, cell);
                            var smallCellRejected = smallCellPass && (columns > rows || expectedCells is < 2 or > 4 || Math.Max(columns, rows) > 3 || fit < CompactRecoveryMinimumFit || candidates.Any(c => Covered(cardRect, c.Rect, cell)));
                            if (smallCellRejected) continue;
                            // Counts only rectangles that passed the small-cell filter and caps
                            // them at 1024 per call.
                            if (++examined > 1024)
                                return new CompactRecoveryWork(pairChecks, examined, 0, true);
                            // Cards must hold 2 to 4 cells, with no side longer than 3, must fit
                            // squares well enough, and must not overlap an existing candidate.
                            if (expectedCells is < 2 or > 4 ||
                                Math.Max(columns, rows) > 3 || fit < CompactRecoveryMinimumFit || candidates.Any(c => Covered(cardRect, c.Rect, cell))) continue;
                            var recoveredCells = new List<int>();
                            var containedAmbiguous = false;
                            // Every full-scale cell the card covers must be fully contained and
                            // must show a square perimeter; a single failure drops the whole card
                            // instead of mapping it partially.
                            for (var index = 0; index < cellsAt100Percent.Count; index++)
                            {
                                if (!Covered(cardRect, cellsAt100Percent[index], cell)) continue;
                                if (!Contained(cardRect, cellsAt100Percent[index], columns, rows, cell) ||
                                    !HasSquarePerimeter(cardRect, cellsAt100Percent[index], columns, rows, cell, verticalOpen, gradient))
                                {
                                    containedAmbiguous = true;
                                    break;
                                }
                                recoveredCells.Add(index);
                            }
                            if (containedAmbiguous || !HasCardBackground(gray, horizontalOpen, cardRect)) continue;
                            var ratios = RowMask(cardRect, verticalOpen, gradient);
                            // Needs stroke content, a border, and clean runs along all four edges,
                            // each inset 3 px from the corners. It also needs a cell grid with
                            // HasConsistentCellRows and HasDisabledCells both false.
                            if (HasStrokeContent(ratios) &&
                                HasCardBorder(cardRect, verticalOpen, gradient) &&
                                EdgeRunsWithout(gray, verticalOpen, gradient, cardRect.X, cardRect.Y + 3, cardRect.Bottom - 3, false, cell) &&
                                EdgeRunsWithout(gray, verticalOpen, gradient, cardRect.Right - 1, cardRect.Y + 3, cardRect.Bottom - 3, false, cell) &&
                                EdgeRunsWithout(gray, gradient, verticalOpen, cardRect.Y, cardRect.X + 3, cardRect.Right - 3, true, cell) &&
                                EdgeRunsWithout(gray, gradient, verticalOpen, cardRect.Bottom - 1, cardRect.X + 3, cardRect.Right - 3, true, cell) &&
                                HasCellGrid(cardRect, columns, rows, cell, verticalOpen, gradient) &&
                                !HasConsistentCellRows(cardRect, columns, rows, cell, verticalOpen, gradient) &&
                                !HasDisabledCells(cardRect, cell, verticalOpen, gradient))
                                recoveredCards.Add((new Candidate(cardRect, ratios.Average(), "compact-stroke-recovery", ratios) { Fit = fit, HasContent = true }, recoveredCells.ToArray()));
                        }
                    }
                }
            }
        }
        var added = 0;
        // Greedy commit in a fixed order: higher fill ratio first, then lower X, then lower Y.
        // Each added card joins candidates, so later cards it covers are skipped.
        foreach (var (candidate, cells) in recoveredCards.OrderByDescending(c => c.Candidate.FillRatio).ThenBy(c => c.Candidate.Rect.X).ThenBy(c => c.Candidate.Rect.Y))
        {
            if (candidates.Any(existing => Covered(candidate.Rect, existing.Rect, cell))) continue;
            candidates.Add(candidate);
            recoveredCellsByRect[candidate.Rect] = cells;
            added++;
        }
        return new CompactRecoveryWork(pairChecks, examined, added, false);
    }

    /// <summary>
    /// Tries offsets around the expected axis, nearest first; for cell 40 the tolerance is 2, so
    /// offsets run 0, -1, 1, -2, 2. Without includeExtended it returns the first line passing the
    /// 0.94 strength test; with it, every passing line is returned, and an empty array means none
    /// passed.
    /// </summary>
    private static GridLine[] FindMany(Mat orthogonalSignal, Mat parallelSignal,
        int around, int first, int second, bool horizontal, double cell, bool includeExtended = false)
    {
        var tolerance = Math.Min(4, Math.Max(2, RoundToInt(cell * 0.06)));
        List<GridLine>? results = includeExtended ? [] : null;
        foreach (var delta in Enumerable.Range(-tolerance, tolerance * 2 + 1).OrderBy(Math.Abs))
        {
            var axis = around + delta;
            if (LineStrength(orthogonalSignal, parallelSignal, axis, first + 3, second - 3, horizontal, 14) < 0.94) continue;
            var line = new GridLine(axis, first, second, LineDisabled(orthogonalSignal, axis, first + 3, second - 3, horizontal));
            if (!includeExtended) return [line];
            results!.Add(line);
        }
        return results?.ToArray() ?? [];
    }

    /// <summary>
    /// Adds a line only for a thin, card-length span: a thickness over max(6, cell/4) px, a length
    /// under 0.8 cells, or, without IncludeExtendedSpans, over 3.2 cells causes a return with
    /// nothing recorded.
    /// </summary>
    private static void CollectCompactSpan(
        Mat uncertainSignal,
        Mat canonicalSignal,
        double cell,
        bool horizontal,
        Rect card,
        CompactLineCollector collector)
    {
        if (collector.Exhausted) return;
        var parallel = horizontal ? card.Height : card.Width;
        var from = horizontal ? card.X : card.Y;
        var to = (horizontal ? card.Right : card.Bottom) - 1;
        if (parallel > Math.Max(6, RoundToInt(cell * 0.25)) || to - from < cell * 0.8 ||
            to - from > cell * 3.2 && !collector.IncludeExtendedSpans) return;
        var firstIndex = horizontal ? card.Y : card.X;
        var lastIndex = (horizontal ? card.Bottom : card.Right) - 1;
        // Rows that fail the 0.94 strength test keep 0 and so can never become peaks below.
        var strengths = new double[lastIndex - firstIndex + 1];
        for (var index = firstIndex; index <= lastIndex; index++)
        {
            // Scanned accumulates across every call on this collector. Once it passes CompactRecoveryMaximumScans, the
            // collector stays exhausted.
            if (++collector.Scanned > CompactRecoveryMaximumScans)
            {
                collector.Exhausted = true;
                return;
            }
            if (LineStrength(uncertainSignal, canonicalSignal, index, from + 3, to - 3, horizontal, 14) >= 0.94)
                strengths[index - firstIndex] = LineDisabled(uncertainSignal,
                    index, from + 3, to - 3, horizontal);
        }
        for (var i = 0; i < strengths.Length; i++)
        {
            var strength = strengths[i];
            // Keeps local peaks of at least 14 that are above the previous row and not below the
            // next; on a flat run, only its first row is kept.
            if (strength < 14 || i > 0 && strength <= strengths[i - 1] || i + 1 < strengths.Length && strength < strengths[i + 1]) continue;
            collector.Lines.Add(new GridLine(firstIndex + i, from, to, strength));
            // Beyond 512 collected lines the collector is marked exhausted, which makes
            // AddProvenanceRecovery skip recovery altogether.
            if (collector.Lines.Count > 512)
            {
                collector.Exhausted = true;
                return;
            }
        }
    }
}
