/*
 * Attaches a safe-box summary to label frames, computing it off the caller's thread at most once
 * per interval. Apply keys state on the capture's geometry scope and invalidates everything when
 * that scope changes. If a published result shares the scope and its sampled caption pixels still
 * match the capture, Apply returns a copy of the frame carrying the summary. Otherwise it drops
 * the result and TrySchedule copies a strip below the header into an owned Mat for Run on the
 * thread pool. Run detects the caption, derives its regions and publishes them only if the
 * generation is unchanged. All mutable state is guarded by gate.
 */
using System;
using BrineVel.Core;
using BrineVel.Inference.Preprocessing;
using OpenCvSharp;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BrineVel.Inference.Pipeline;

internal sealed partial class SafeBoxSummaryWorker : IDisposable
{
    internal static readonly TimeSpan Cadence = TimeSpan.FromMilliseconds(500);
    private readonly object gate = new();
    private readonly ISafeBoxRegionDetector detector;
    private readonly TimeProvider time;
    private readonly TimeSpan interval;
    private Task task = Task.CompletedTask;
    private Scope? current;
    private Publication? published;
    private long? lastScheduled;
    /// <summary>
    /// Each invalidation bumps this counter, and Work carries the value it was created with so that
    /// Run can discard stale results.
    /// </summary>
    private int generation;
    /// <summary>
    /// worker stays true from scheduling until Run's finally block, so only one detection runs at a
    /// time.
    /// </summary>
    private bool disposing, worker, disposed;
    private long scheduled, copiedBytes;
    private string? lastError;

    internal Task Completion { get { lock (gate) return task; } }
    internal long Scheduled => Interlocked.Read(ref scheduled);
    internal long CopiedPixelBytes => Interlocked.Read(ref copiedBytes);
    internal string? LastError => Volatile.Read(ref lastError);

    public SafeBoxSummaryWorker(ISafeBoxRegionDetector? detector = null, TimeProvider? time = null,
        TimeSpan? interval = null)
    {
        this.detector = detector ?? new SafeBoxRegionDetector();
        this.time = time ?? TimeProvider.System;
        this.interval = interval ?? Cadence;
    }

    public LabelFrame Apply(CapturedFrame capture, LabelFrame frame, InventoryPageHeaderMatch header)
    {
        var scope = new Scope(capture.TargetId, capture.Width, capture.Height, capture.Dpi,
            capture.MonitorId, capture.CaptureGeometryRevision);
        Publication? reading;
        lock (gate)
        {
            if (disposed) return frame;
            // A change of target, size, DPI, monitor or revision clears the publication and the
            // throttle, so a new detection can be scheduled at once.
            if (current != scope) { current = scope; Invalidate(); }
            reading = published;
        }
        // Matches compares 256 sampled pixels of the live capture, which confirms the caption is
        // still where it was found.
        if (reading != null && reading.Scope == scope && reading.CaptionSample.Matches(capture))
        {
            // This recheck under the lock stops a publication that was replaced or cleared in the
            // meantime from being attached.
            lock (gate) if (disposed || !ReferenceEquals(reading, published)) return frame;
            return new LabelFrame(frame.FrameId, frame.Timestamp, frame.TargetId, frame.Viewport, frame.Labels, frame.ModelVersions)
                { CaptureGeometryRevision = capture.CaptureGeometryRevision, SafeBoxSummary = reading.Summary };
        }
        // The generation is bumped only if no newer result has replaced this one, so a fresh
        // publication is kept.
        lock (gate) if (reading != null && ReferenceEquals(reading, published)) { generation++; published = null; }
        TrySchedule(capture, header, scope);
        return frame;
    }

    private void TrySchedule(CapturedFrame capture, InventoryPageHeaderMatch header, Scope scope)
    {
        lock (gate)
        {
            var now = time.GetTimestamp();
            // Failed attempts also set lastScheduled, so errors are throttled like successes.
            if (disposed || worker || (lastScheduled is { } last && time.GetElapsedTime(last, now) < interval)) return;
            // Offsets are in 1440-line units. For example, a 2160-high capture gives scale 1.5, so
            // the strip spans the header's left edge ±135 px and starts 7.5 px below the header,
            // floored.
            var scale = capture.Height / 1440d;
            var left = Math.Max(0, (int)Math.Floor(header.Bounds.Left - 90 * scale));
            var right = Math.Min(capture.Width, (int)Math.Ceiling(header.Bounds.Left + 90 * scale));
            // Clamping to Height - 1 keeps the strip, which runs to the capture bottom, at least
            // one row tall.
            var top = Math.Clamp((int)Math.Floor(header.Bounds.Bottom + 5 * scale), 0, capture.Height - 1);
            if (right <= left) return;
            var crop = new Rect(left, top, right - left, capture.Height - top);
            Mat? owned = null;
            try
            {
                // checked makes an overflow throw, and the catch below records it in lastError.
                var bytes = checked(capture.Stride * capture.Height);
                var source = BgraMemory.GetArray(capture.Pixels, bytes);
                using var whole = Mat.FromPixelData(capture.Height, capture.Width, MatType.CV_8UC4, source, capture.Stride);
                using var region = new Mat(whole, crop);
                // Clone gives the worker its own copy of the pixels. owned is then nulled after
                // handoff so the catch does not dispose a Mat that Work now owns.
                owned = region.Clone();
                // This counts 4 bytes per BGRA pixel.
                Interlocked.Add(ref copiedBytes, (long)owned.Width * owned.Height * 4);
                var work = new Work(generation, scope, crop, owned);
                worker = true; lastScheduled = now; task = Task.Run(() => Run(work)); owned = null; Interlocked.Increment(ref scheduled);
            }
            catch (Exception exception) { owned?.Dispose(); lastScheduled = now; lastError = exception.GetType().Name; }
        }
    }

    private void Run(Work work)
    {
        try
        {
            // Work invalidated before it started is skipped, and finally still releases its
            // pixels.
            lock (gate) if (disposed || work.Generation != generation) return;
            using var gray = new Mat(); using var normalized = new Mat();
            Cv2.CvtColor(work.Pixels, gray, ColorConversionCodes.BGRA2GRAY);
            var scale = work.Scope.Height / 1440d;
            // The strip is resized to the template's 1440-line reference. At scale 1.5, a
            // 270-px-wide strip becomes 180 px. Max(1, …) keeps each side non-empty.
            Cv2.Resize(gray, normalized, new Size(Math.Max(1, (int)Math.Round(gray.Width / scale)), Math.Max(1, (int)Math.Round(gray.Height / scale))), 0, 0, InterpolationFlags.Area);
            var found = detector.Detect(normalized);
            Publication? reading = null;
            if (found is Rect local)
            {
                // A match is mapped back by multiplying by scale and adding the crop origin. With
                // local left 20, scale 1.5 and crop left 500, the result is 530.
                var bounds = new LabelBounds(work.Crop.Left + local.Left * scale, work.Crop.Top + local.Top * scale, local.Width * scale, local.Height * scale);
                var left = bounds.Left + 160 * scale; var right = Math.Min(work.Scope.Width, bounds.Left + 600 * scale);
                var top = bounds.Bottom + 12 * scale; var bottom = work.Scope.Height - 130 * scale;
                var chipLeft = bounds.Right + 100 * scale; var chipRight = Math.Min(right, chipLeft + 350 * scale);
                // If any region is empty, reading stays null and is still published, which clears
                // a previous result.
                if (right > left && bottom > top && chipRight > chipLeft)
                {
                    var summary = new SafeBoxSummary(bounds, new LabelBounds(chipLeft, bounds.Top - 2 * scale, chipRight - chipLeft, bounds.Height + 4 * scale), new LabelBounds(left, top, right - left, bottom - top));
                    // CaptionSample throws when the caption lies outside the crop, and the catch
                    // records that failure.
                    reading = new Publication(work.Scope, summary, new CaptionSample(work.Pixels, work.Crop, bounds));
                }
            }
            lock (gate) if (!disposed && work.Generation == generation) { published = reading; lastError = null; }
        }
        catch (Exception exception) { lock (gate) if (!disposed && work.Generation == generation) { published = null; lastError = exception.GetType().Name; } }
        finally { work.Pixels.Dispose(); lock (gate) { worker = false; if (disposed) detector.Dispose(); } }
    }

    public void Reset() { lock (gate) if (!disposed) Invalidate(); }
    /// <summary>
    /// Clearing lastScheduled lifts the throttle for the next Apply.
    /// </summary>
    private void Invalidate() { generation++; published = null; lastScheduled = null; }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true; Invalidate();
            // While a worker is running, detector disposal is left to Run's finally block.
            if (!worker) detector.Dispose();
        }
    }

    /// <summary>
    /// Value equality means a change in any field counts as a new scope.
    /// </summary>
    private readonly record struct Scope(TargetId Target, int Width, int Height, uint Dpi, string Monitor, long Revision);
    private sealed record Work(int Generation, Scope Scope, Rect Crop, Mat Pixels);
    private sealed record Publication(Scope Scope, SafeBoxSummary Summary, CaptionSample CaptionSample);

    private sealed partial class CaptionSample
    {
        private const int Columns = 32, Rows = 8;
        private readonly Rect owned;
        /// <summary>
        /// Holds the first three channels of each BGRA sample point; alpha is skipped.
        /// </summary>
        private readonly byte[] pixels = new byte[Rows * Columns * 3];
        public CaptionSample(Mat crop, Rect cropRegion, LabelBounds area)
        {
            // Clips the caption bounds to the crop rectangle, both in capture coordinates.
            var left = Math.Max(cropRegion.Left, (int)Math.Floor(area.Left));
            var top = Math.Max(cropRegion.Top, (int)Math.Floor(area.Top));
            var right = Math.Min(cropRegion.Right, (int)Math.Ceiling(area.Right));
            var bottom = Math.Min(cropRegion.Bottom, (int)Math.Ceiling(area.Bottom));
            if (right <= left || bottom <= top) throw new InvalidOperationException("Caption outside owned strip.");
            owned = new Rect(left, top, right - left, bottom - top);
            for (var y = 0; y < Rows; y++) for (var x = 0; x < Columns; x++)
            {
                // Sample points are in capture space, so the crop origin is subtracted to index
                // the crop Mat.
                var pixel = crop.At<Vec4b>(Row(y) - cropRegion.Top, Column(x) - cropRegion.Left);
                var index = (y * Columns + x) * 3; pixels[index] = pixel.Item0; pixels[index + 1] = pixel.Item1; pixels[index + 2] = pixel.Item2;
            }
        }
        public bool Matches(CapturedFrame capture)
        {
            var span = capture.Pixels.Span; var different = 0;
            if (span.Length < capture.Stride * capture.Height) return false;
            for (var y = 0; y < Rows; y++) for (var x = 0; x < Columns; x++)
            {
                var source = Row(y) * capture.Stride + Column(x) * 4;
                var index = (y * Columns + x) * 3;
                // A point differs if any channel is off by more than 8, and five differing points
                // fail the match.
                if (Math.Abs(span[source] - pixels[index]) > 8 || Math.Abs(span[source + 1] - pixels[index + 1]) > 8 || Math.Abs(span[source + 2] - pixels[index + 2]) > 8)
                    if (++different >= 5) return false;
            }
            return true;
        }
        /// <summary>
        /// These are the centres of 32 equal column bands and 8 equal row bands. For a width of 64,
        /// the offsets are 1, 3, 5 and so on.
        /// </summary>
        private int Column(int x) => owned.Left + (2 * x + 1) * owned.Width / 64;
        private int Row(int y) => owned.Top + (2 * y + 1) * owned.Height / 16;
    }
}
