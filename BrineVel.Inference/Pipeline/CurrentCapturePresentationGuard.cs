/*
 * Keeps OCR results on screen only while the pixels under them still look like the capture they
 * were recognised from. BeginRecognition snapshots a down-sampled copy of the source frame, and
 * each later ObserveCapture records which samples differ from it. CompleteRecognition then keeps
 * only the labels, summary caption and harvest header whose regions neither changed meanwhile nor
 * differ in the latest capture. The committed frame is stored with its snapshot, and each
 * following ObserveCapture drops presented regions that stop matching.
 */
namespace BrineVel.Inference.Pipeline;

using System.Numerics;
using BrineVel.Core;

internal sealed class CurrentCapturePresentationGuard
{
    private sealed record Presentation(LabelFrame Frame, Snapshot Reference);

    /// <summary>
    /// Holds a down-sampled copy of one capture plus bitmaps of which samples differed from it in
    /// later frames. A geometry change or history overflow invalidates it, after which every region
    /// counts as changed.
    /// </summary>
    private sealed class Snapshot
    {
        private readonly TargetId target;
        private readonly int width;
        private readonly int height;
        private readonly uint dpi;
        private readonly long geometryRevision;
        private readonly string monitorId;
        private readonly int step;
        private readonly int columns;
        private readonly int rows;
        private readonly byte[] samples;
        private const int MaxHistory = 256;
        /// <summary>
        /// Each entry is one bitmap, with bit i set when sample i (row*columns+column) differs from
        /// the reference.
        /// </summary>
        private readonly List<ulong[]> history = new();
        private FrameId lastObservedFrameId;
        private bool invalidated;
        private readonly FrameId frameId;

        public Snapshot(CapturedFrame frame)
        {
            frameId = frame.FrameId; lastObservedFrameId = frame.FrameId;
            target = frame.TargetId; width = frame.Width; height = frame.Height; dpi = frame.Dpi; monitorId = frame.MonitorId; geometryRevision = frame.CaptureGeometryRevision;
            // Picks the smallest grid spacing that stays within MaxSamples: for 1920x1080,
            // sqrt(2,073,600/32,768) is about 7.95, so step 8 gives 240 by 135, or 32,400 samples.
            step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)width * height / MaxSamples)));
            while ((long)DivideRoundingUp(width, step) * DivideRoundingUp(height, step) > MaxSamples) step++;
            columns = DivideRoundingUp(width, step); rows = DivideRoundingUp(height, step); samples = new byte[columns * rows * 3];
            var source = frame.Pixels.Span;
            for (int py = 0; py < rows; py++)
                for (int px = 0; px < columns; px++)
                {
                    int i = (py * columns + px) * 3;
                    // Reads the pixel near the cell centre; pixels are 4 bytes wide and only the
                    // first 3 are kept.
                    int source_offset = SampleY(py) * frame.Stride + SampleX(px) * 4;
                    source.Slice(source_offset, 3).CopyTo(samples.AsSpan(i, 3));
                }
        }
        public FrameId FrameId => frameId;

        public void Observe(CapturedFrame frame)
        {
            if (!IsSameGeometry(frame))
            {
                invalidated = true;
                return;
            }
            // Once invalidated, nothing more is recorded, and a repeated frame id adds no second
            // bitmap.
            if (invalidated || frame.FrameId == lastObservedFrameId) return;
            lastObservedFrameId = frame.FrameId;
            ReadOnlySpan<byte> source = frame.Pixels.Span;
            ulong[] changes = new ulong[((columns * rows) + 63) / 64];
            bool any = false;
            for (int py = 0; py < rows; py++)
                for (int px = 0; px < columns; px++)
                {
                    int i = py * columns + px;
                    if (!SampleChanged(source, frame.Stride, py, px)) continue;
                    changes[i / 64] |= 1UL << (i % 64);
                    any = true;
                }
            // Frames that match everywhere, or that repeat the last recorded change pattern, add
            // nothing, which saves the 256 slots for distinct patterns.
            if (!any || (history.Count > 0 && changes.AsSpan().SequenceEqual(history[^1]))) return;
            // Overflow invalidates the snapshot instead of dropping old bitmaps, so every region
            // then reports as changed during recognition.
            if (history.Count == MaxHistory)
            {
                invalidated = true;
                ReleaseHistory();
                return;
            }
            history.Add(changes);
        }

        public void ReleaseHistory() => history.Clear();

        public bool Matches(CapturedFrame frame, LabelBounds bounds)
        {
            if (!IsSameGeometry(frame)) return false;
            ReadOnlySpan<byte> source = frame.Pixels.Span;
            var (left, top, right, bottom) = ToSampleRect(bounds);
            int count = (right - left) * (bottom - top);
            // An empty sample rectangle cannot be verified, so it counts as not matching.
            if (count == 0) return false;
            int changed = 0, threshold = ChangeThreshold(count);
            for (int py = top; py < bottom; py++)
                for (int px = left; px < right; px++)
                    if (SampleChanged(source, frame.Stride, py, px) && ++changed >= threshold) return false;
            return true;
        }
        public bool ChangedDuringRecognition(LabelBounds bounds)
        {
            if (invalidated) return true;
            var (left, top, right, bottom) = ToSampleRect(bounds);
            int requested = (right - left) * (bottom - top);
            if (requested == 0) return true;
            int threshold = ChangeThreshold(requested);
            // Each bitmap is judged on its own, so a region fails if any single observed frame
            // changed at least the threshold of its samples.
            foreach (var change in history)
            {
                int changed = 0;
                for (int py = top; py < bottom; py++)
                {
                    int start = py * columns + left;
                    int end = py * columns + right;
                    while (start < end)
                    {
                        // Splits each row span at 64-bit word edges: start 60, end 70 reads 4 bits
                        // from word 0, then 6 bits from word 1.
                        int length = Math.Min(64 - (start % 64), end - start);
                        // C# masks ulong shift counts to 6 bits, so 1UL << 64 would give 1 and a
                        // zero mask; a full word is therefore special-cased.
                        ulong mask = length == 64 ? ulong.MaxValue : (1UL << length) - 1;
                        changed += BitOperations.PopCount((change[start / 64] >> (start % 64)) & mask);
                        if (changed >= threshold) return true;
                        start += length;
                    }
                }
            }
            return false;
        }
        private bool SampleChanged(ReadOnlySpan<byte> pixels, int stride, int row, int column)
        {
            int i = (SampleY(row) * stride) + (SampleX(column) * 4);
            int sample = (row * columns + column) * 3;
            // A channel moving by more than ChannelTolerance (8) marks the sample as changed.
            for (int channel = 0; channel < 3; channel++) if (Math.Abs(pixels[i + channel] - samples[sample + channel]) > ChannelTolerance) return true;
            return false;
        }
        private bool IsSameGeometry(CapturedFrame frame)
        {
            // Empty pixel data counts as a geometry mismatch, so such frames never match.
            return frame.TargetId == target && frame.Width == width && frame.Height == height && frame.Dpi == dpi && frame.CaptureGeometryRevision == geometryRevision && frame.MonitorId == monitorId && !frame.Pixels.IsEmpty;
        }
        private (int Left, int Top, int Right, int Bottom) ToSampleRect(LabelBounds bounds)
        {
            int sample_center_offset = step / 2;
            // Converts pixel bounds to sample indices relative to cell centres and clamps them to
            // the grid. Right and bottom never fall below left and top, so the area is never
            // negative.
            int left = Math.Clamp((int)Math.Ceiling((bounds.Left - sample_center_offset) / step), 0, columns);
            int top = Math.Clamp((int)Math.Ceiling((bounds.Top - sample_center_offset) / step), 0, rows);
            int right = Math.Clamp((int)Math.Ceiling((bounds.Right - sample_center_offset) / step), left, columns);
            int bottom = Math.Clamp((int)Math.Ceiling((bounds.Bottom - sample_center_offset) / step), top, rows);
            return (left, top, right, bottom);
        }
        /// <summary>
        /// Takes 4% of the samples, rounded up and at least 1: 100 samples give 4, 10 give 1.
        /// </summary>
        private static int ChangeThreshold(int count) => Math.Max(1, (int)Math.Ceiling(count * .04));
        private static int DivideRoundingUp(int value, int divisor) => (value + divisor - 1) / divisor;
        private int SampleX(int column) => Math.Min(width - 1, (column * step) + (step / 2));
        private int SampleY(int row) => Math.Min(height - 1, (row * step) + (step / 2));
    }

    private bool stackQuantitiesTracked;
    private Snapshot? pendingReference;
    private Presentation? presentation;
    private const int MaxSamples = 32_768, ChannelTolerance = 8;

    public CurrentCapturePresentationGuard(bool trackStackQuantities = true) => stackQuantitiesTracked = trackStackQuantities;

    public LabelFrame? SetStackQuantityTrackingEnabled(bool enabled)
    {
        if (stackQuantitiesTracked == enabled) return null;
        // Any toggle discards the pending snapshot, so an in-flight recognition completes through
        // the stale path. The shown frame is returned with every stack quantity cleared, or null
        // when nothing is shown.
        stackQuantitiesTracked = enabled; pendingReference = null;
        if (presentation is not { } previous) return null;
        var suppressed = WithoutStackQuantities(previous.Frame);
        presentation = previous with { Frame = suppressed };
        return suppressed;
    }

    public LabelFrame? BeginRecognition(CapturedFrame source)
    {
        // Prunes the current presentation against this capture first, then replaces the pending
        // snapshot with one taken from it.
        var immediate = ObserveCapture(source);
        pendingReference = new Snapshot(source);
        return immediate;
    }

    /// <summary>
    /// Fails closed for every label already displayed.
    /// </summary>
    public LabelFrame? ObserveCapture(CapturedFrame frame)
    {
        pendingReference?.Observe(frame);
        // There is nothing to guard when nothing is shown, or when the shown frame has no labels
        // and no summary.
        if (presentation is not { } shown || (shown.Frame.Labels.IsEmpty && shown.Frame.SafeBoxSummary is null)) return null;
        var safeLabels = shown.Frame.Labels.Where(label => shown.Reference.Matches(frame, label.Bounds)).ToArray();
        var safeSummary = shown.Frame.SafeBoxSummary;
        var safeHeader = shown.Frame.HarvestHeader;
        bool keepHeader = safeHeader is not { } headerBounds || shown.Reference.Matches(frame, headerBounds);
        bool keepSummary = safeSummary is null || SummaryStillMatches(shown.Reference, frame, safeSummary, checkHistory: false);
        // Returns null when every presented region still matches. Otherwise the reduced frame
        // replaces the presentation, so removed items do not return on later captures.
        if (safeLabels.Length == shown.Frame.Labels.Length && keepSummary && keepHeader) return null;
        var presented = WithContent(shown.Frame, safeLabels, keepSummary ? safeSummary : null, keepHeader ? safeHeader : null);
        presentation = shown with { Frame = presented };
        return presented;
    }

    /// <summary>
    /// Commits OCR against the latest already-captured pixels.
    /// </summary>
    public LabelFrame CompleteRecognition(
        CapturedFrame source, LabelFrame result, CapturedFrame? latest)
    {
        if (!stackQuantitiesTracked) result = WithoutStackQuantities(result);
        // Records the latest capture in the pending history and prunes the old presentation before
        // the reference is taken; the returned frame is unused here.
        var current = latest ?? source; ObserveCapture(current);
        var reference = pendingReference; pendingReference = null;
        // Commits only when the snapshot belongs to this source frame and the result has the same
        // frame, the same target and a full-frame viewport.
        if (reference is null || reference.FrameId != source.FrameId
            || result.FrameId != source.FrameId || result.TargetId != source.TargetId
            || result.Viewport != new Viewport(0, 0, source.Width, source.Height))
        {
            // A stale completion keeps what is already presented for the same frame,
            // or publishes an empty frame.
            if (presentation is { } prior && prior.Frame.FrameId == result.FrameId)
            {
                // Reuses the prior summary and header only when the new result also carries one.
                var safeSummary = result.SafeBoxSummary is null
                    ? null : prior.Frame.SafeBoxSummary;
                var safeHeader = result.HarvestHeader is null
                    ? null : prior.Frame.HarvestHeader;
                var stale = WithContent(
                    prior.Frame, prior.Frame.Labels, safeSummary, safeHeader);
                presentation = prior with { Frame = stale }; return stale;
            }
            // With no same-frame presentation, publishes the result's frame data without labels,
            // summary or header, and leaves the presentation unchanged.
            return WithContent(result, Array.Empty<Label>());
        }
        // A label survives only if its region stayed below the threshold in every observed frame
        // and still matches the latest capture.
        var labels = result.Labels.Where(label => !reference.ChangedDuringRecognition(label.Bounds)
            && reference.Matches(current, label.Bounds)).ToArray();
        var summary = result.SafeBoxSummary;
        if (summary is not null && !SummaryStillMatches(reference, current, summary, checkHistory: true)) summary = null;
        var header = result.HarvestHeader;
        if (header is { } headerBounds
            && (reference.ChangedDuringRecognition(headerBounds)
                || !reference.Matches(current, headerBounds)))
            header = null;
        // The history is no longer needed; from here on the snapshot serves only Matches for the
        // presented frame.
        reference.ReleaseHistory();
        var presented = new LabelFrame(result.FrameId, result.Timestamp,
            result.TargetId, result.Viewport, labels, result.ModelVersions)
        {
            CaptureGeometryRevision = source.CaptureGeometryRevision,
            SafeBoxSummary = summary,
            HarvestHeader = header
        };
        presentation = new Presentation(presented, reference);
        return presented;
    }

    /// <summary>
    /// Drops the snapshot so that observations stop being recorded; the current presentation stays.
    /// </summary>
    public void AbandonRecognition() => pendingReference = null;
    private static bool SummaryStillMatches(Snapshot reference, CapturedFrame current, SafeBoxSummary summary, bool checkHistory)
    {
        // Only the caption bounds decide whether the summary is kept.
        return Accepts(summary.Caption);

        bool Accepts(LabelBounds bounds) =>
            (!checkHistory || !reference.ChangedDuringRecognition(bounds)) && reference.Matches(current, bounds);
    }
    private static LabelFrame WithoutStackQuantities(LabelFrame frame) =>
        WithContent(frame, frame.Labels.Select(label => label with { StackQuantity = null }), frame.SafeBoxSummary, frame.HarvestHeader);
    private static LabelFrame WithContent(LabelFrame frame, IEnumerable<Label> labels, SafeBoxSummary? summary = null,
        LabelBounds? harvestHeader = null)
    {
        return new LabelFrame(frame.FrameId, frame.Timestamp, frame.TargetId, frame.Viewport, labels, frame.ModelVersions)
        {
            CaptureGeometryRevision = frame.CaptureGeometryRevision,
            SafeBoxSummary = summary,
            HarvestHeader = harvestHeader
        };
    }
}
