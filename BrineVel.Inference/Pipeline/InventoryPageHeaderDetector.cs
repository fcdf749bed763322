/*
 * Finds an inventory page header in captured BGRA frames by grayscale template matching against
 * every header template pre-rendered at heights 6 to 24 pixels. Detect first retries near the last
 * match. Otherwise it compares the frame with a stored grayscale baseline, searching only around a
 * small change and deferring a large change that comes within 750 ms of the previous full search.
 * The baseline, last match, its frame size and scale, and the full-search timestamp are shared
 * state that every Detect call mutates without locking, and a change of capture scope resets them.
 */
using System.Runtime.InteropServices;
using BrineVel.Core;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

public sealed class InventoryPageHeaderDetector : IInventoryPageHeaderDetector, IDisposable
{
    internal const double MinScore = 0.80d;
    /// <summary>
    /// Match shrinks the longest frame side, not only the height, to one of these lengths; 768 is
    /// the default and 1536 the finer fallback.
    /// </summary>
    private const int FullTemplateScaleHeight = 768, PreviousScaleHeight = 1536;
    internal static readonly TimeSpan FullSearchInterval = TimeSpan.FromMilliseconds(750);
    private readonly List<HeaderTemplate> templates = [];
    /// <summary>
    /// These describe the frame that produced lastMatch; prediction and scale reuse apply only when
    /// the current frame has the same size.
    /// </summary>
    private InventoryPageHeaderMatch? lastMatch; private int lastWidth, lastHeight, lastScaleHeight = FullTemplateScaleHeight;
    /// <summary>
    /// scanStateMatrix is the grayscale frame from the last search that found nothing, used as the
    /// baseline; any match drops it. nextFullSearchTicks holds the timestamp of the last full
    /// search.
    /// </summary>
    private Mat? scanStateMatrix; private readonly TimeProvider timeProvider; private long? nextFullSearchTicks;
    private HeaderScope? searchScope; private const int ScanStateSamples = 9; private bool disposed;
    /// <summary>
    /// A full search that falls back from one scale to the other counts once; the sparse count is a
    /// subset of the deferred count.
    /// </summary>
    internal long FullSearchCount { get; private set; }
    internal long RegionSearchCount { get; private set; }
    internal long DeferredFullSearchCount { get; private set; }
    internal long SparseDeferredFullSearchCount { get; private set; }
    private readonly byte[] scanStateBuffer = new byte[ScanStateSamples * ScanStateSamples * 4];
    public InventoryPageHeaderDetector(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        try
        {
            foreach (var template in InventoryPageHeaderTemplates.All)
            {
                using var source = template.Render();
                // Range(6, 19) yields heights 6 through 24 with width kept in proportion, giving
                // 19 entries per template in ascending height; this order decides ties in Match.
                foreach (var height in Enumerable.Range(6, 19))
                {
                    var resized = new Mat();
                    Cv2.Resize(source, resized, new Size((int)Math.Round(source.Width * height / (double)source.Height), height),
                        0, 0, InterpolationFlags.Area);
                    templates.Add(new HeaderTemplate(template.Title, resized));
                }
            }
        }
        catch
        {
            // Releases the Mats already built before rethrowing.
            Dispose();
            throw;
        }
    }
    public InventoryPageHeaderMatch? Detect(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame); ObjectDisposedException.ThrowIf(disposed, this);
        var scope = new HeaderScope(frame.TargetId, frame.Width, frame.Height, frame.Dpi, frame.MonitorId,
            frame.CaptureGeometryRevision);
        // Any change in target, size, DPI, monitor or geometry revision discards the last match,
        // baseline and timer, since their coordinates belong to the old geometry.
        if (searchScope != scope) { searchScope = scope; lastMatch = null; scanStateMatrix?.Dispose(); scanStateMatrix = null; nextFullSearchTicks = null; }
        // The sampled check can reject a frame before the whole frame is wrapped and converted.
        if (ShouldSkipSparseFullSearch(frame)) { DeferredFullSearchCount++; SparseDeferredFullSearchCount++; return null; }
        var bgra = BgraMemory.GetArray(frame.Pixels, checked(frame.Stride * frame.Height));
        using var bgraMat = Mat.FromPixelData(frame.Height, frame.Width, MatType.CV_8UC4, bgra, frame.Stride);
        using var source = new Mat();
        Cv2.CvtColor(bgraMat, source, ColorConversionCodes.BGRA2GRAY);
        Cv2.MinMaxLoc(source, out double minimum, out double maximum);
        // A frame whose gray levels span less than 16 becomes the new baseline, and null is
        // returned without touching the last match or the timer.
        if (maximum - minimum < 16d) { source.CopyTo(scanStateMatrix ??= new Mat()); return Remember(null, frame, FullTemplateScaleHeight); }

        if (lastMatch is not null)
        {
            // Searches only near the previous header at the scale that found it; a hit skips the
            // differential and full searches.
            var predicted = Match(source, frame, lastScaleHeight, predicted: true);
            if (predicted is not null) return Remember(predicted, frame, lastScaleHeight);
        }

        Rect? changedBounds = null;
        if (scanStateMatrix is { } previous && previous.Size() == source.Size())
        {
            using var difference = new Mat();
            Cv2.Absdiff(source, previous, difference);
            // For a single-channel image this is the box of non-zero pixels, i.e. of every pixel
            // that differs from the baseline.
            var bounds = Cv2.BoundingRect(difference);
            // An identical frame keeps the previous empty result without any search or timestamp
            // update.
            if (bounds.Width == 0 || bounds.Height == 0) return null;
            // At 1920×1080 the limit is 2,073,600 / 16 = 129,600 pixels.
            if ((long)bounds.Width * bounds.Height <= (long)frame.Width * frame.Height / 16)
            {
                // The margin is the largest template mapped back to frame pixels: at 1920 wide the
                // scale is 2.5, so a 24-pixel template height adds 60 pixels above and below, and
                // a header only partly inside the change still fits.
                var scale = Math.Max(1d, Math.Max(frame.Width, frame.Height) / 768d);
                var horizontalMargin = (int)Math.Ceiling(templates.Max(x => x.Image.Width) * scale);
                var verticalMargin = (int)Math.Ceiling(templates.Max(x => x.Image.Height) * scale);
                var left = Math.Max(0, bounds.Left - horizontalMargin);
                var top = Math.Max(0, bounds.Top - verticalMargin);
                changedBounds = new Rect(left, top, Math.Min(frame.Width, bounds.Right + horizontalMargin) - left,
                    Math.Min(frame.Height, bounds.Bottom + verticalMargin) - top);
                RegionSearchCount++;
            }
            else if (nextFullSearchTicks is { } ticks && timeProvider.GetElapsedTime(ticks) < FullSearchInterval)
            {
                DeferredFullSearchCount++;
                return null;
            }
        }

        if (changedBounds is null) FullSearchCount++; // One logical eligible search, including the 1536/768 fallback below.
        // Reuses the last match's scale when the frame size is unchanged, otherwise starts at 768.
        var searchScale = lastMatch is not null && lastWidth == frame.Width && lastHeight == frame.Height ? lastScaleHeight
            : FullTemplateScaleHeight;
        var match = Match(source, frame, searchScale, changedBounds);
        // Match never upscales, so 1536 is tried only for frames longer than 768; a search that
        // started at 1536 falls back to 768 instead.
        if (match is null && searchScale < PreviousScaleHeight && Math.Max(frame.Width, frame.Height) > FullTemplateScaleHeight)
        {
            searchScale = PreviousScaleHeight; match = Match(source, frame, searchScale, changedBounds);
        }
        else if (match is null && searchScale == PreviousScaleHeight)
        {
            searchScale = FullTemplateScaleHeight; match = Match(source, frame, searchScale, changedBounds);
        }
        // Region searches do not restart the 750 ms window.
        if (changedBounds is null) nextFullSearchTicks = timeProvider.GetTimestamp();
        // A miss keeps this frame as the next baseline; a hit drops it, leaving the next frame to
        // prediction or a full search.
        if (match is null) source.CopyTo(scanStateMatrix ??= new Mat());
        else { scanStateMatrix?.Dispose(); scanStateMatrix = null; }
        return Remember(match, frame, searchScale);
    }
    private sealed record HeaderTemplate(string Title, Mat Image);

    /// <summary>
    /// Returns true when a full search found nothing less than 500 ms ago and a 9×9 sampled grid
    /// already shows a change too large for a region search, so Detect defers without converting
    /// the whole frame.
    /// </summary>
    private bool ShouldSkipSparseFullSearch(CapturedFrame frame)
    {
        // A previous match or a missing differential baseline keeps the regular search.
        if (lastMatch is not null || scanStateMatrix is null || scanStateMatrix.Width != frame.Width || scanStateMatrix.Height != frame.Height) return false;

        // Sparse skipping applies only while the last full search is still recent.
        if (nextFullSearchTicks is not { } ticks || timeProvider.GetElapsedTime(ticks) >= FullSearchInterval - TimeSpan.FromMilliseconds(250)) return false;
        var pixels = frame.Pixels.Span;
        for (var row = 0; row < ScanStateSamples; row++)
        {
            for (var column = 0; column < ScanStateSamples; column++)
            {
                // Samples span from first to last pixel; at 1920 wide, x = 0, 239, 479 … 1919 by
                // integer division.
                var x = (int)((long)column * (frame.Width - 1) / (ScanStateSamples - 1));
                var y = (int)((long)row * (frame.Height - 1) / (ScanStateSamples - 1));
                // Offsets go through the stride because rows may be padded.
                pixels.Slice(checked(y * frame.Stride + x * 4), 4).CopyTo(scanStateBuffer.AsSpan((row * ScanStateSamples + column) * 4, 4));
            }
        }
        using var sample = Mat.FromPixelData(ScanStateSamples, ScanStateSamples, MatType.CV_8UC4, scanStateBuffer, 0);
        using var gray = new Mat();
        Cv2.CvtColor(sample, gray, ColorConversionCodes.BGRA2GRAY);

        var minimum = 255;
        var maximum = 0;
        var left = frame.Width;
        var top = frame.Height;
        var right = -1;
        var bottom = -1;
        for (var row = 0; row < ScanStateSamples; row++)
        {
            for (var column = 0; column < ScanStateSamples; column++)
            {
                var x = (int)((long)column * (frame.Width - 1) / (ScanStateSamples - 1));
                var y = (int)((long)row * (frame.Height - 1) / (ScanStateSamples - 1));
                var value = Marshal.ReadByte(gray.Ptr(row), column);
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
                // Samples within 3 gray levels of the baseline count as unchanged; the others grow
                // the changed box in frame coordinates.
                if (Math.Abs(value - Marshal.ReadByte(scanStateMatrix!.Ptr(y), x)) < 4) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        // At 1920×1080, differing samples in columns 0–2 and rows 0–2 give 480 × 270 = 129,600,
        // equal to the limit, so no skip.
        return maximum - minimum >= 20 && right >= left && bottom >= top &&
            (long)(right - left + 1) * (bottom - top + 1) > (long)frame.Width * frame.Height / 16;
    }
    private InventoryPageHeaderMatch? Match(Mat source, CapturedFrame frame, int scaleHeight, Rect? changedBounds = null,
        bool predicted = false)
    {
        // A 1920×1080 frame gives factor 0.4 and a 768×432 image at 768, and factor 0.8 at 1536.
        var resizeScale = Math.Min(1d, scaleHeight / (double)Math.Max(frame.Width, frame.Height));
        using var searchSource = new Mat();
        if (resizeScale < 1) Cv2.Resize(source, searchSource, new Size((int)Math.Round(frame.Width * resizeScale),
            (int)Math.Round(frame.Height * resizeScale)), 0, 0, InterpolationFlags.Area);
        else source.CopyTo(searchSource);

        var xScale = searchSource.Width / (double)frame.Width;
        var yScale = searchSource.Height / (double)frame.Height;
        if (predicted && lastMatch is { } previous && lastWidth == frame.Width && lastHeight == frame.Height)
        {
            var predictedBounds = previous.Bounds;
            var px = (int)Math.Floor(predictedBounds.Left * xScale);
            var py = (int)Math.Floor(predictedBounds.Top * yScale);
            var pw = (int)Math.Ceiling(predictedBounds.Width * xScale);
            var ph = (int)Math.Ceiling(predictedBounds.Height * yScale);
            // The window runs from half a header width left of the old position to two widths
            // right, and from one height above to three heights below, clamped to the image.
            var region = new Rect(Math.Max(0, px - pw / 2), Math.Max(0, py - ph), Math.Min(searchSource.Width, px + pw * 2)
                - Math.Max(0, px - pw / 2), Math.Min(searchSource.Height, py + ph * 3) - Math.Max(0, py - ph));
            // Only template heights within max(2, ph/5) of the old height ph are tried; for ph =
            // 15 that is 12 to 18.
            if (Match(searchSource, region, xScale, yScale, Math.Max(2, ph / 5), ph) is { } predictedMatch) return predictedMatch;
        }
        // A prediction call never widens into a full search; Detect decides what comes next.
        if (predicted) return null;

        var searchRegion = new Rect(0, 0, searchSource.Width, searchSource.Height);
        if (changedBounds is { } changed)
        {
            // Near edges are floored and far edges ceiled so rounding never shrinks the changed
            // area.
            var left = Math.Clamp((int)Math.Floor(changed.Left * xScale), 0, searchSource.Width);
            var top = Math.Clamp((int)Math.Floor(changed.Top * yScale), 0, searchSource.Height);
            searchRegion = new Rect(left, top,
                Math.Min(searchSource.Width, (int)Math.Ceiling(changed.Right * xScale)) - left,
                Math.Min(searchSource.Height, (int)Math.Ceiling(changed.Bottom * yScale)) - top);
        }
        return Match(searchSource, searchRegion, xScale, yScale);
    }
    private InventoryPageHeaderMatch? Match(Mat searchSource, Rect searchRegion, double xScale, double yScale,
        int maximumTemplateHeight = int.MaxValue, int minimumTemplateHeight = 0)
    {
        // The ROI shares memory with searchSource, so match points are relative to searchRegion.
        using var search = new Mat(searchSource, searchRegion);
        using var result = new Mat();
        InventoryPageHeaderMatch? best = null;
        foreach (var template in templates)
        {
            var image = template.Image;
            if (image.Width > search.Width || image.Height > search.Height) continue;
            // With a nonzero target height, templates differing from it by more than the tolerance
            // are skipped.
            if (minimumTemplateHeight > 0 && Math.Abs(image.Height - minimumTemplateHeight) > maximumTemplateHeight) continue;
            Cv2.MatchTemplate(search, image, result, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(result, out _, out var score, out _, out var point);
            // A template must strictly beat the current best, so on equal scores the earlier
            // template wins.
            if (!double.IsFinite(score) || score < MinScore || score <= (best?.Score ?? 0d)) continue;
            using var candidate = new Mat(search, new Rect(point.X, point.Y, image.Width, image.Height));
            Cv2.MeanStdDev(candidate, out _, out var deviation);
            // Near-uniform patches with a gray standard deviation below 8 are rejected, so a flat
            // area is not reported as a header.
            if (deviation.Val0 < 8d) continue;
            // Adds the region offset and divides by the scale factors to give frame coordinates.
            best = new InventoryPageHeaderMatch(template.Title,
                new DetectionBounds((float)((searchRegion.X + point.X) / xScale), (float)((searchRegion.Y + point.Y) / yScale),
                    (float)((searchRegion.X + point.X + image.Width) / xScale), (float)((searchRegion.Y + point.Y + image.Height) / yScale)),
                score);
        }
        return best;
    }

    private InventoryPageHeaderMatch? Remember(InventoryPageHeaderMatch? match, CapturedFrame frame, int scaleHeight)
    {
        // A null result leaves the previous match, size and scale in place, so later frames keep
        // trying the prediction.
        if (match is not null) { lastMatch = match; lastWidth = frame.Width; lastHeight = frame.Height; lastScaleHeight = scaleHeight; scanStateMatrix?.Dispose(); scanStateMatrix = null; }
        return match;
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (disposed) return;
        disposed = true; scanStateMatrix?.Dispose(); scanStateMatrix = null;
        foreach (var template in templates) template.Image.Dispose();
        templates.Clear();
    }
    private readonly record struct HeaderScope(TargetId Target, int Width, int Height, uint Dpi, string? Monitor, long GeometryRevision);
}
