/*
 * Finds rectangular item cards in a BGRA frame with OpenCV. DetectCards checks the geometry,
 * converts the pixels to BGR and passes them to DetectInFrame. DetectInFrame downsizes the frame,
 * collects boxes from closed Canny contours and from colour regions, and filters them by boundary
 * support measured on Sobel gradient images. It then estimates a cell size, repairs and joins grid
 * pieces, scores what is left against that size, and maps the survivors back to source pixels.
 * Each call overwrites LastResult and LastRecovery, and the grid helpers below decide from
 * separator lines whether a multi-cell rectangle is one card.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BrineVel.Core;
using BrineVel.Inference.Postprocessing;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using OpenCvRect = OpenCvSharp.Rect;

namespace BrineVel.Inference.Pipeline;

/// <summary>Detects item cards in the full BGRA screen image with the project-grid algorithm.</summary>
public sealed partial class OpenCvCardDetector : IItemDetector, IDisposable
{
    /// <summary>
    /// Reported only for Disabled mode; AlgorithmName gives the other modes their own strings.
    /// </summary>
    public const string Algorithm = "opencv-fullframe-cards-r9-separator-protection";
    /// <summary>
    /// Candidates whose CardUnitFit is below this are dropped. It also scales the boundary-strength
    /// baselines in the separator checks below.
    /// </summary>
    const double MinFit = 0.55;
    const double NominalCellSize = 56d;
    const int MaxScanWidth = 2048;
    const int MaxScanHeight = 2048;
    const int MaxScanCandidates = 8192;
    const int MaxScanPixels = 262144;
    readonly OpenCvRecoveryMode _recoveryMode;
    bool _disposed;
    /// <summary>
    /// Both fields are replaced on every DetectCards call, so they describe only the most recent
    /// frame.
    /// </summary>
    OpenCvCardResult _lastResult;
    OpenCvRecoveryDiagnostics _lastRecovery;

    /// <summary>Live/final card diagnostics without retaining the BGRA frame.</summary>
    public OpenCvCardResult LastResult { get => _lastResult; private set => _lastResult = value; }
    public OpenCvRecoveryDiagnostics LastRecovery { get => _lastRecovery; private set => _lastRecovery = value; }
    public string ActiveAlgorithm => AlgorithmName(_recoveryMode);
    /// <summary>
    /// Any defined mode other than Disabled and RepairFragments falls through to the
    /// missing-regions name.
    /// </summary>
    static string AlgorithmName(OpenCvRecoveryMode mode) => mode switch
    {
        OpenCvRecoveryMode.Disabled => Algorithm,
        OpenCvRecoveryMode.RepairFragments => "opencv-fullframe-cards-r9-small-cell-recovery",
        _ => "opencv-fullframe-cards-r9-missing-regions" };
    public OpenCvCardDetector()
        : this(OpenCvRecoveryMode.Disabled)
    {
    }

    public OpenCvCardDetector(OpenCvRecoveryMode recoveryMode)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named value, so
        // AlgorithmName and the mode checks only see named modes.
        if (!Enum.IsDefined(recoveryMode))
            throw new ArgumentOutOfRangeException(nameof(recoveryMode));
        _recoveryMode = recoveryMode;
    }

    /// <inheritdoc />
    public IReadOnlyList<YoloDetection> Detect(ReadOnlyMemory<byte> bgra, int width, int height, int stride) => DetectCards(bgra, width, height, stride).Cards.Select(static c => c.Detection).ToArray();

    public OpenCvCardResult DetectCards(ReadOnlyMemory<byte> bgra, int width, int height, int stride)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The stride must hold 4 bytes per pixel. The checked products throw OverflowException on
        // huge sizes instead of wrapping into a small, valid-looking stride.
        if (width <= 0 || height <= 0 || stride < checked(width * 4)) throw new ArgumentException("Invalid BGRA geometry");
        byte[] raw = BrineVel.Inference.Preprocessing.BgraMemory.GetArray(bgra, checked(stride * height));
        long started = Stopwatch.GetTimestamp();
        // Cleared first so that in Disabled mode LastRecovery is null rather than left over from
        // an earlier frame.
        LastRecovery = null;
        // Frames whose shorter side is under 24 pixels return no cards, with scale 1 and zero
        // counts, before any Mat is built.
        if (Math.Min(width, height) < 24)
        {
            if (_recoveryMode != OpenCvRecoveryMode.Disabled)
                LastRecovery = new(_recoveryMode, Array.Empty<OpenCvCard>(), 0, 0, 0, 0, false, 0) { Status = "skipped-small-frame" };
            return LastResult = new(Array.Empty<OpenCvCard>(), new(ActiveAlgorithm, width, height, 1, 0, 0, 0, null, 0, 0, 0));
        }
        using Mat raw4 = Mat.FromPixelData(height, width, MatType.CV_8UC4, raw, stride);
        using Mat bgr = new();
        // Drops the alpha channel, so all later gradient and colour work runs on three-channel
        // BGR.
        Cv2.CvtColor(raw4, bgr, ColorConversionCodes.BGRA2BGR);
        var result = DetectInFrame(bgr, started, _recoveryMode, out var recovery);
        LastRecovery = recovery;
        return LastResult = result;
    }

    /// <summary>
    /// Convenience overload that runs without recovery and discards the diagnostics.
    /// </summary>
    static OpenCvCardResult DetectInFrame(Mat source, long started) => DetectInFrame(source, started, OpenCvRecoveryMode.Disabled, out _);
    static OpenCvCardResult DetectInFrame(Mat source, long started, OpenCvRecoveryMode mode, out OpenCvRecoveryDiagnostics recovery)
    {
        recovery = null;
        // The frame is only ever shrunk. For example, 3840x2160 gives 1920/3840 = 0.5 and a
        // 1920x1080 working frame, while 1280x720 gives min(1, 1.5) = 1 and is copied unchanged.
        double scale = Math.Min(1.0, 1920d / Math.Max(source.Width, source.Height));
        using Mat frame = new();
        if (scale < 1) Cv2.Resize(source, frame, new(RoundHalfToEven(source.Width * scale), RoundHalfToEven(source.Height * scale)), 0, 0, InterpolationFlags.Area); else source.CopyTo(frame);
        // These are the actual ratios after rounding the resized size, and they are the ones used
        // later to map rectangles back to source pixels.
        var scaleX = (double)frame.Width / source.Width;
        var scaleY = (double)frame.Height / source.Height;
        using var gx = MaxChannelSobel(frame, 1, 0);
        using var gy = MaxChannelSobel(frame, 0, 1);
        using Mat gray = new(); using Mat edges = new(); using Mat morph = new();
        using Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new(3, 3));
        Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
        // The low Canny thresholds of 12 and 40 keep faint card borders. The 3x3 closing then
        // bridges one-pixel breaks so borders form closed contours.
        Cv2.Canny(gray, edges, 12, 40, 3);
        Cv2.MorphologyEx(edges, morph, MorphTypes.Close, kernel, iterations: 1);
        // List retrieval returns nested contours as well, so the inner and outer outlines of a
        // card both become candidate boxes.
        Cv2.FindContours(morph, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        var minSide = Math.Min(frame.Width, frame.Height);
        // For a 1080-pixel shorter side, minItem is round(27) = 27. For 480 pixels it would be 12,
        // so the floor of 16 applies.
        var minItem = Math.Max(16, RoundHalfToEven(minSide * 0.025));
        var edgesList = new List<Candidate>();
        foreach (var contour in contours)
        {
            var box = Cv2.BoundingRect(contour);
            // Rejects boxes whose shorter side is below minItem, whose Aspect exceeds 7, whose
            // area exceeds 22% of the frame, or whose longer side exceeds 65% of the frame's
            // shorter side.
            if (Math.Min(box.Width, box.Height) < minItem || Aspect(box) > 7 || box.Width * (double)box.Height > frame.Width * (double)frame.Height * .22 || Math.Max(box.Width, box.Height) > minSide * .65) continue;
            var support = CardBoundarySupport(box, gx, gy);
            // Both the weakest support entry and the mean must pass, so one strong side cannot
            // hide a missing one.
            if (support.Min() < .36 || support.Average() < .65) continue;
            var fill = Math.Abs(Cv2.ContourArea(contour)) / (box.Width * (double)box.Height);
            // Fill is the contour area over the box area. Boxes under 58% survive only when
            // support is strong and ExactBoundaryScanlines also accepts them.
            if (fill < .58 && !(IsStrongSupport(support) && ExactBoundaryScanlines(box, gx, gy))) continue;
            edgesList.Add(new(box, support.Average(), "edge", support));
        }
        var regions = FindColorCandidates(frame);
        foreach (var cand in regions)
        {
            cand.Support = CardBoundarySupport(cand.Rect, gx, gy);
            // The colour score becomes an even mix of its own score and the mean support; 0.8 and
            // 0.7 give 0.75.
            cand.Score = .5 * cand.Score + .5 * cand.Support.Average();
        }
        // Colour candidates must pass stricter thresholds than edge candidates (0.45 minimum, 0.72
        // mean, 0.68 score).
        regions = regions.Where(static c => c.Support.Min() >= .45 && c.Support.Average() >= .72 && c.Score >= .68).ToList();
        var merged = Deduplicate(edgesList.Concat(regions), .83, false);
        var (cells, cellAxes) = ColorLayoutHeightMedian(merged, minSide);
        // Without a cell scale nothing can be fitted, so no cards are returned, but the candidate
        // counts still go into the diagnostics.
        if (cells is null)
        {
            if (mode != OpenCvRecoveryMode.Disabled)
                recovery = new(mode, Array.Empty<OpenCvCard>(), 0, 0, 0, 0, false, 0) { Status = "skipped-no-cell-scale" };
            return new(Array.Empty<OpenCvCard>(), new(AlgorithmName(mode), source.Width, source.Height, scale, edgesList.Count, regions.Count, merged.Count, null, cellAxes, 0, Stopwatch.GetElapsedTime(started).TotalMilliseconds));
        }
        // The pattern is false for null and for values at or below zero, which skips grid repair.
        if (cells is > 0)
        {
            // Keeps the list from before repair so TrySplitMergedCardPairs can compare it with the
            // connected result.
            var pieces = merged;
            var components = RepairGridCandidates(merged, cells.Value, frame, gx, gy, null, false, null);
            merged = Deduplicate(merged.Concat(components), .83, false);
            var gridConnected = ConnectGridComponents(merged, cells.Value, frame, edges, gx, gy);
            // A successful split changes merged, so the connected components are rebuilt from the
            // updated list.
            if (TrySplitMergedCardPairs(merged, pieces, gridConnected, cells.Value, frame, edges, gx, gy))
                gridConnected = ConnectGridComponents(merged, cells.Value, frame, edges, gx, gy);
            // Candidates flagged BrokenGridMerge are removed from the plain list, while every
            // grid-connected result is kept.
            merged = Deduplicate(gridConnected.Concat(merged.Where(c => !c.BrokenGridMerge)), .83, false);
        }
        var scored = new List<Candidate>();
        foreach (var cand in merged)
        {
            // Fit is measured against the working-frame cell size, because candidate rectangles
            // are still in working-frame pixels here.
            cand.Fit = CardUnitFit(cand.Rect, cells.Value);
            if (cand.Fit < MinFit) continue;
            cand.HasContent = ContentConfirmsColorCandidate(frame, edges, cand.Rect);
            scored.Add(cand);
        }
        var independent = scored.Where(static c => c.HasContent && c.Score >= .72).ToList();
        // Strong independent cards and weaker ones alike go through the neighbour and cover checks below.
        var recoveryCandidates = independent.Concat(scored.Where(static c => c.HasContent && c.Score < .72)).ToList();
        recoveryCandidates = SuppressNestedStackCandidates(recoveryCandidates, cells.Value);
        var recovered = new List<Candidate>();
        foreach (var candidate in recoveryCandidates)
        {
            // Counts the other scored candidates that align with this one on the grid, with a
            // tolerance of cells + scale.
            candidate.Neighbors = scored.Count(c => !ReferenceEquals(c, candidate) && AlignsWithGrid(c.Rect, candidate.Rect, frame.Width, frame.Height, cells.Value + scale));
            // A candidate with no aligned neighbours is kept only when its own boundary support is
            // strong.
            if (candidate.Neighbors is 0 && !IsStrongSupport(candidate.Support)) continue;
            if (IsCoveredByChildren(candidate, recoveryCandidates)) continue;
            // Maps back to source pixels. At scaleX 0.5, X 100 becomes 200. Right and bottom are
            // clamped to the source size before the width and height are derived.
            OpenCvRect rect = new(RoundHalfToEven(candidate.Rect.X / scaleX), RoundHalfToEven(candidate.Rect.Y / scaleY), default, default);
            rect.Width = Math.Min(source.Width, RoundHalfToEven(candidate.Rect.Right / scaleX)) - rect.X;
            rect.Height = Math.Min(source.Height, RoundHalfToEven(candidate.Rect.Bottom / scaleY)) - rect.Y;
            // The final score weights detection score 0.7 and fit 0.3; 0.8 and 0.9 give 0.83,
            // rounded to 5 decimals.
            recovered.Add(new(rect, Math.Round(.7 * candidate.Score + .3 * candidate.Fit, 5), candidate.Source, candidate.Support) { Fit = candidate.Fit, Neighbors = candidate.Neighbors, HasContent = true, BrokenGridMerge = candidate.BrokenGridMerge });
        }
        // Sorted top to bottom, then left to right, so the card indices follow reading order.
        var cards = Deduplicate(recovered, .83, false).OrderBy(c => c.Rect.Y).ThenBy(c => c.Rect.X).Select(static c => new OpenCvCard(ToDetectionBounds(c.Rect), c.Score, c.Source, c.Support, c.Fit, c.Neighbors)).ToArray();
        if (mode != OpenCvRecoveryMode.Disabled)
        {
            // The casts truncate the card bounds to whole pixels. The order matches cards, so
            // recovery indices refer to positions in this array.
            var observed = cards.Select(static c => OpenCvRect.FromLTRB((int)c.Bounds.Left, (int)c.Bounds.Top, (int)c.Bounds.Right, (int)c.Bounds.Bottom)).ToArray();
            // Receives the already-mapped card bounds together with both scale factors, plus a
            // flag for whether fragment repair is wanted.
            recovery = DetectRecoveryDiagnostics(frame, edges, gx, gy, cells.Value, observed, mode == OpenCvRecoveryMode.RepairFragments, scaleX, scaleY);
            // Divides the recovery bounds by the scale factors to bring them into source pixels,
            // matching the cards built above.
            var mapped = recovery.Candidates.Select(c => c with { Bounds = new(RoundHalfToEven(c.Bounds.Left / scaleX), RoundHalfToEven(c.Bounds.Top / scaleY), RoundHalfToEven(c.Bounds.Right / scaleX), RoundHalfToEven(c.Bounds.Bottom / scaleY)) }).ToArray();
            recovery = recovery with { Mode = mode, Candidates = mapped };
            // Enabled only appends recovered cards. RepairFragments first removes the cards named
            // in ReplacedIndices, then appends.
            if (mode == OpenCvRecoveryMode.Enabled) cards = cards.Concat(mapped).ToArray();
            else if (mode == OpenCvRecoveryMode.RepairFragments)
            {
                var removed = recovery.ReplacedIndices.ToHashSet();
                cards = cards.Where((_, index) => !removed.Contains(index)).Concat(mapped).ToArray();
            }
        }
        // The cell size is reported in source pixels; 28 at scale 0.5 is reported as 56.
        return new(cards, new(AlgorithmName(mode), source.Width, source.Height, scale, edgesList.Count, regions.Count, merged.Count,
            cells is null ? null : Math.Round(cells.Value / scale, 3), cellAxes, scored.Count, Stopwatch.GetElapsedTime(started).TotalMilliseconds));
    }
    /// <summary>
    /// Stricter than the edge filter: at least 0.82 on every entry and a mean of at least 0.92.
    /// </summary>
    static bool IsStrongSupport(double[] support) => support.Min() >= .82 && support.Average() >= .92;
    static List<Candidate> ConnectGridComponents(List<Candidate> input, double cell, Mat image, Mat edges, Mat gx, Mat gy)
    {
        // Only boxes at most 3.2 cells on each side take part; with a 56-pixel cell that is 179.2
        // pixels.
        var source = input.Where(c => c.Rect.Width <= 3.2 * cell && c.Rect.Height <= 3.2 * cell).ToList();
        // Caps the working piece list at 512 entries before Visit starts growing it.
        var pieces = source.Take(512).ToList();
        var seen = new HashSet<OpenCvRect>();
        var result = new List<Candidate>();
        var queued = pieces.Select(static c => c.Rect).ToHashSet();
        var independent = source.Where(static c => c.Score >= .72 && c.Support.Min() >= .45 && c.Support.Average() >= .72).ToList();
        void Visit(OpenCvRect seed, bool comparePairs)
        {
            // The seen set stops repeat visits of the same rectangle, and the limit of 2500 bounds
            // the recursion over joined boxes.
            if (!seen.Add(seed) || seen.Count > 2500) return;
            // At most 48 grid-aligned pieces form each cluster, which bounds the pair loop that
            // follows.
            var cluster = pieces.Where(c => AlignsWithGrid(c.Rect, seed, image.Width, image.Height, cell + 3)).Take(48).ToList();
            foreach (Candidate u in cluster)
                if (!pieces.Any(c => ContainsWithTolerance(u.Rect, c.Rect))) pieces.Add(u);
            for (var u = 1; u < cluster.Count; u++)
                for (var v = 0; v < u; v++)
                {
                    var a = cluster[u].Rect;
                    var b = cluster[v].Rect;
                    // Pairs where one rectangle holds the other (ContainsWithTolerance), in either
                    // order, are skipped. Only pieces that are at most 0.2 cells apart on both
                    // axes are joined into a bounding box.
                    if (ContainsWithTolerance(a, b) || ContainsWithTolerance(b, a)) continue;
                    // The value is the gap between the boxes, not their overlap. If a.Right is 100
                    // and b.X is 108 it is 8; overlapping boxes give 0.
                    var overlapX = Math.Max(0, Math.Max(a.X, b.X) - Math.Min(a.Right, b.Right));
                    var overlapY = Math.Max(0, Math.Max(a.Y, b.Y) - Math.Min(a.Bottom, b.Bottom));
                    if (overlapX > cell * .2 || overlapY > cell * .2) continue;
                    Visit(OpenCvRect.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom)), false);
                }
        }
        // Every filtered source box seeds one visit, which recursively tries bounding boxes of
        // nearby aligned pieces.
        foreach (Candidate c in source) Visit(c.Rect, true);
        var pairs = 0;
        // Pairs across the whole, possibly grown, piece list are also tried. The counter stops
        // after 32768 accepted pairs.
        for (var i = 0; i < pieces.Count && pairs < 32768; i++)
            for (var j = 0; j < i; j++)
            {
                var first = pieces[i].Rect;
                var second = pieces[j].Rect;
                if (ContainsWithTolerance(first, second) || ContainsWithTolerance(second, first)) continue;
                var gapX = Math.Max(0, Math.Max(first.X, second.X) - Math.Min(first.Right, second.Right));
                var gapY = Math.Max(0, Math.Max(first.Y, second.Y) - Math.Min(first.Bottom, second.Bottom));
                if (gapX > cell * .2 || gapY > cell * .2) continue;
                if (++pairs > 32768) break;
                Visit(OpenCvRect.FromLTRB(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), Math.Max(first.Right, second.Right), Math.Max(first.Bottom, second.Bottom)), false);
            }
        return result;
    }
    /// <summary>
    /// The snap tolerance is max(3, 0.12 cell). For a 56-pixel cell that is 6.72 pixels, and all
    /// four edges of rect must fall within it.
    /// </summary>
    static bool AlignsWithGrid(OpenCvRect seed, OpenCvRect rect, int w, int h, double liveCell)
    {
        var scaleX = seed.Width / (double)w;
        var scaleY = seed.Height / (double)h;
        var snap = Math.Max(3, liveCell * .12);
        return GridDistance(rect.X, seed.X, scaleX) <= snap && GridDistance(rect.Right, seed.X, scaleX) <= snap
            && GridDistance(rect.Y, seed.Y, scaleY) <= snap && GridDistance(rect.Bottom, seed.Y, scaleY) <= snap;
    }
    /// <summary>
    /// Looks for a strong line inside the seed that lies away from any expected cell boundary. The
    /// baselines are MinFit times the weaker of the seed's two opposite outer edges.
    /// </summary>
    static bool HasInteriorSeparator(OpenCvRect seed, int c, int r, double liveCell, Mat gx, Mat gy)
    {
        var xBaseline = MinFit * Math.Min(BoundaryStrength(gx, seed.X, seed.Y + 3, seed.Bottom - 3, false), BoundaryStrength(gx, seed.Right - 1, seed.Y + 3, seed.Bottom - 3, false));
        var yBaseline = MinFit * Math.Min(BoundaryStrength(gy, seed.Y, seed.X + 3, seed.Right - 3, true), BoundaryStrength(gy, seed.Bottom - 1, seed.X + 3, seed.Right - 3, true));
        for (var axis = 0; axis < 2; axis++)
        {
            var count = axis == 0 ? c : r;
            if (count < 2) continue;
            var start = axis == 0 ? seed.X : seed.Y;
            var length = axis == 0 ? seed.Width : seed.Height;
            // Positions within 0.35 cell of each end are skipped; with a 56-pixel cell, scanning
            // starts at i = 20.
            for (var i = RoundHalfToEven(liveCell * .35); i <= length - RoundHalfToEven(liveCell * .35); i++)
            {
                // Snaps i to the nearest expected cell line. For length 112 and count 2, i = 30
                // gives 56, a difference of 26, which exceeds 8.96 and is scanned; i = 50 gives a
                // difference of 6 and is skipped.
                var line = Math.Round(i * count / (double)length) * length / count;
                if (Math.Abs(i - line) <= liveCell * .16) continue;
                var lineEdges = axis == 0 ? gx : gy; // Lines between columns are vertical; rows are horizontal.
                var parallel = axis == 0 ? gy : gx;
                var score = BoundaryLineCoverage(lineEdges, parallel, start + i, axis == 0 ? seed.Y + 3 : seed.X + 3, axis == 0 ? seed.Bottom - 3 : seed.Right - 3, axis != 0, axis == 0 ? xBaseline : yBaseline);
                if (score >= .94) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Union-find over the c×r cells of the seed: neighbouring cells are joined unless a separator
    /// line lies between them. The seed is connected only when every cell shares one root.
    /// </summary>
    static bool IsGridConnected(OpenCvRect seed, int c, int r, double liveCell, Mat gx, Mat gy, Mat observedImage = null)
    {
        var n = c * r;
        var parent = Enumerable.Range(0, n).ToArray();
        // Without an observed image the baselines are a fixed 14. With one, they come from the
        // seed's outer edges as in HasInteriorSeparator.
        var xBaseline = observedImage is null ? 14 : MinFit * Math.Min(BoundaryStrength(gx, seed.X, seed.Y + 3, seed.Bottom - 3, false), BoundaryStrength(gx, seed.Right - 1, seed.Y + 3, seed.Bottom - 3, false));
        var yBaseline = observedImage is null ? 14 : MinFit * Math.Min(BoundaryStrength(gy, seed.Y, seed.X + 3, seed.Right - 3, true), BoundaryStrength(gy, seed.Bottom - 1, seed.X + 3, seed.Right - 3, true));
        // With an observed image, a visible separator at any interior column or row boundary
        // rejects the seed before any cells are joined.
        if (observedImage is not null)
        {
            for (var i = 1; i < c; i++)
                if (HasObservedSeparator(observedImage, gx, gy, seed.X + RoundHalfToEven(seed.Width * i / (double)c), seed.Y + 3, seed.Bottom - 3, false, liveCell)) return false;
            for (var i = 1; i < r; i++)
                if (HasObservedSeparator(observedImage, gy, gx, seed.Y + RoundHalfToEven(seed.Height * i / (double)r), seed.X + 3, seed.Right - 3, true, liveCell)) return false;
        }
        for (var row = 0; row < r; row++)
            for (var col = 0; col < c; col++)
            {
                var id = row * c + col;
                var left = seed.X + RoundHalfToEven(seed.Width * col / (double)c);
                var top = seed.Y + RoundHalfToEven(seed.Height * row / (double)r);
                var right = seed.X + RoundHalfToEven(seed.Width * (col + 1) / (double)c);
                var bottom = seed.Y + RoundHalfToEven(seed.Height * (row + 1) / (double)r);
                if (col + 1 < c && !HasSeparatorNear(gx, gy, right, top + 3, bottom - 3, false, liveCell, xBaseline)) Union(id, id + 1);
                if (row + 1 < r && !HasSeparatorNear(gy, gx, bottom, left + 3, right - 3, true, liveCell, yBaseline)) Union(id, id + c);
            }
        // For a single cell the range is empty, so a 1×1 seed counts as connected.
        var root = Find(0);
        return Enumerable.Range(1, n - 1).All(i => Find(i) == root);
        void Union(int first, int second)
        {
            first = Find(first); second = Find(second);
            if (first != second) parent[second] = first;
        }
        int Find(int node)
        {
            // Path compression points each visited node straight at its root, which keeps later
            // Find calls short.
            if (parent[node] != node) parent[node] = Find(parent[node]);
            return parent[node];
        }
    }
    static bool HasSeparatorNear(Mat lineEdges, Mat parallel, int coordinate, int start, int finish, bool horizontalLine, double liveCell, double baseline)
    {
        // The tolerance is max(2, round(0.08 cell)); a 56-pixel cell gives 4, so nine positions
        // are tested.
        var tolerance = Math.Max(2, RoundHalfToEven(liveCell * .08));
        for (var position = coordinate - tolerance; position <= coordinate + tolerance; position++)
            if (BoundaryLineCoverage(lineEdges, parallel, position, start, finish, horizontalLine, baseline) >= .94) return true;
        return false;
    }
    /// <summary>
    /// A separator counts only when the gradient coverage reaches 0.94 against the fixed baseline
    /// 14 and HasVisibleLine also finds the line in the observed image.
    /// </summary>
    static bool HasObservedSeparator(Mat observedImage, Mat edges, Mat gy, int coordinate, int start, int finish, bool horizontalLine, double liveCell)
    {
        var tolerance = Math.Max(2, RoundHalfToEven(liveCell * .08));
        for (var position = coordinate - tolerance; position <= coordinate + tolerance; position++)
            if (BoundaryLineCoverage(edges, gy, position, start, finish, horizontalLine, 14) >= .94 && HasVisibleLine(observedImage, position, start, finish, horizontalLine)) return true;
        return false;
    }
}
