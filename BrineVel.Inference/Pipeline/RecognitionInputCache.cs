/*
 * Runs item detection and region ownership on a captured frame, then cuts one pixel crop per owned
 * item, keeping the last call's results so repeated work can be skipped. Prepare first checks
 * whether the frame matches the previous one by identity key and a full byte comparison. If not,
 * it detects again, resolves ownership again and, when reuse is on, stores the key and a pixel
 * copy. It then walks the owned items, sharing crops for identical bounds and keeping earlier
 * crops whose region pixels are unchanged.
 */
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Holds the last recognition inputs so that unchanged geometry and
/// crops can be reused.
/// </summary>
internal sealed class RecognitionInputCache
{
    /// <summary>
    /// Crops from the previous Prepare, keyed by detection bounds; replaced wholesale at the end of
    /// each call, so only bounds seen in the last frame survive.
    /// </summary>
    private readonly Dictionary<DetectionBounds, BgraImage> lastCrops = new();

    /// <summary>
    /// Identity key of the last detected frame; it stays null when that call ran without reuse, so
    /// the next call cannot match it.
    /// </summary>
    private (TargetId Target, int Width, int Height, int Stride, uint Format,
        string State, long Identity)? lastFrame;

    private byte[]? lastBytes;
    private SceneOwnershipResult? lastOwnership;
    private IReadOnlyList<YoloDetection>? lastGeometry;

    internal bool ReusedGeometry { get; private set; }
    internal int ReusedCrops { get; private set; }

    /// <summary>
    /// Detects the frame's items and assigns them to regions, then cuts one crop per owned item.
    /// With reuse, an exactly repeated frame (same geometry and bytes) keeps the last detections
    /// and ownership; crops whose pixels did not change are reused in any case.
    /// </summary>
    internal (IReadOnlyList<YoloDetection> Detections, SceneOwnershipResult Ownership, BgraImage[] Crops) Prepare(
        CapturedFrame frame,
        IItemDetector detector,
        bool reuse)
    {
        var key = (frame.TargetId, frame.Width, frame.Height, frame.Stride, (uint)frame.PixelFormat,
            frame.MonitorId, frame.CaptureGeometryRevision);
        // Geometry is reused only when every cached piece exists and the whole pixel buffer equals
        // the stored copy byte for byte; one changed byte forces detection again.
        ReusedGeometry = reuse && lastFrame == key && lastGeometry is not null && lastOwnership is not null
            && lastBytes is not null && frame.Pixels.Span.SequenceEqual(lastBytes);
        if (!ReusedGeometry)
        {
            var detections = detector.Detect(frame.Pixels, frame.Width, frame.Height, frame.Stride);
            // Card detections from OpenCV are grouped into their own lattices; model detections
            // go through the player-inventory candidate builder and the scene regions.
            lastOwnership = detector is OpenCvCardDetector cards && cards.LastResult is { } cardResult
                ? OpenCvCardOwnershipAdapter.Resolve(detections, cardResult, frame.Pixels.Span, frame.Width, frame.Height, frame.Stride)
                : SceneOwnershipAdapter.Resolve(frame.Pixels, frame.Width, frame.Height, frame.Stride, detections,
                    PlayerInventoryCandidateBuilder.Build(frame.Pixels, frame.Width, frame.Height, frame.Stride, detections));
            lastGeometry = detections;
            lastFrame = reuse ? key : null;
            // The pixel copy is kept only for reuse, since it is what the next call compares
            // against.
            lastBytes = reuse ? frame.Pixels.ToArray() : null;
        }

        var items = lastOwnership!.Items;
        var crops = new BgraImage[items.Length];
        var nextCrops = new Dictionary<DetectionBounds, BgraImage>();
        byte[]? pixels = null;
        ReusedCrops = 0;
        for (int i = 0; i < items.Length; i++)
        {
            var bounds = items[i].Candidate.Detection.Bounds;
            // Items with identical bounds share one crop object, and these repeats are not counted
            // in ReusedCrops.
            if (nextCrops.TryGetValue(bounds, out var known))
            {
                crops[i] = known;
                continue;
            }
            // Crop reuse does not depend on the reuse flag or on geometry reuse; it needs only
            // matching bounds and unchanged region pixels.
            if (lastCrops.TryGetValue(bounds, out var previous) && PixelsMatch(frame, bounds, previous))
            {
                crops[i] = previous;
                ReusedCrops++;
            }
            else
            {
                // The pixel array is fetched at most once per call, and only when some crop must
                // be cut; the checked product throws on overflow.
                pixels ??= BgraMemory.GetArray(frame.Pixels, checked(frame.Stride * frame.Height));
                crops[i] = BgraCropper.Copy(pixels, frame.Width, frame.Height, frame.Stride, bounds, padding: 0);
            }
            nextCrops[bounds] = crops[i];
        }
        lastCrops.Clear();
        foreach (var (bounds, crop) in nextCrops) lastCrops[bounds] = crop;
        return (lastGeometry!, lastOwnership, crops);
    }

    private static bool PixelsMatch(
        CapturedFrame frame,
        DetectionBounds bounds,
        BgraImage crop)
    {
        var (left, top, right, bottom) = BgraCropper.Region(bounds, frame.Width, frame.Height, padding: 0);

        // If the region's size differs from the stored crop, the crop cannot be reused.
        if (crop.Width != right - left || crop.Height != bottom - top)
            return false;

        for (int y = 0; y < crop.Height; y++)
        {
            // Assumes 4 bytes per pixel: for top 5, left 10 and stride 4000, row 0 starts at byte
            // 5*4000+40 = 20040.
            int rowOffset = (top + y) * frame.Stride + left * 4;
            if (!frame.Pixels.Span
                    .Slice(rowOffset, crop.Stride)
                    .SequenceEqual(crop.Pixels.AsSpan(y * crop.Stride, crop.Stride)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Drops all cached state, so the next Prepare detects again and cuts every crop afresh.
    /// </summary>
    internal void Clear()
    {
        lastFrame = null;
        lastBytes = null;
        lastOwnership = null;
        lastGeometry = null;
        lastCrops.Clear();
        ReusedCrops = 0;
        ReusedGeometry = false;
    }
}
