/*
 * Turns a detector output tensor into detections in source-frame pixels. DecodeAndSuppress checks
 * the tensor shape against the class table, picks the best class for each anchor, drops non-finite
 * or low scores, maps each box back through the letterbox transform and drops empty boxes. It then
 * runs greedy per-class suppression on the survivors, using Iou as the overlap measure.
 */
using System.Collections.Immutable;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;

namespace BrineVel.Inference.Postprocessing;

/// <summary>Box in source-frame pixels, left/top inclusive and right/bottom exclusive.</summary>
public readonly record struct DetectionBounds(float Left, float Top, float Right, float Bottom)
{
    public float Width => Right - Left;

    public float Height => Bottom - Top;

    /// <summary>
    /// Negative sides count as zero, so an inverted box adds no area to the Iou union.
    /// </summary>
    public float Area => Math.Max(0, Width) * Math.Max(0, Height);
}

public sealed record YoloDetection(int ClassIndex, string Name, float Confidence, DetectionBounds Bounds);

/// <summary>
/// Decodes a YOLO detector output [1, 4 + classes, anchors] (cx, cy, w, h in input pixels, then
/// one score per class) and applies per-class NMS with the MacV77 limits.
/// </summary>
public static class YoloDecoder
{
    public static IReadOnlyList<YoloDetection> DecodeAndSuppress(
        float[] values,
        int[] dimensions,
        ImmutableArray<ModelClass> classes,
        LetterboxTransform transform,
        float confidenceThreshold)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(dimensions);
        ArgumentNullException.ThrowIfNull(transform);
        // The checked multiply throws on overflow instead of wrapping into a length that could
        // pass the check.
        if (dimensions.Length != 3 || dimensions[0] != 1 || dimensions[1] != classes.Length + 4 || dimensions[2] <= 0
            || values.Length != checked(dimensions[1] * dimensions[2]))
        {
            throw new ModelPackageException($"检测输出维度与类别表不一致：[{string.Join(',', dimensions)}] / {classes.Length}");
        }
        var anchors = dimensions[2];
        var candidates = new List<YoloDetection>();
        for (var anchor = 0; anchor < anchors; anchor++)
        {
            var best = 0;
            // Values are channel-major: channel c of anchor a sits at c * anchors + a. The scan
            // starts at class 0, and because the comparison is strict, a tie keeps the lower
            // index.
            var score = values[4 * anchors + anchor];
            for (var index = 1; index < classes.Length; index++)
            {
                var value = values[(4 + index) * anchors + anchor];
                if (value > score)
                {
                    best = index;
                    score = value;
                }
            }
            // A NaN score is rejected by IsFinite, where a plain threshold comparison would let it
            // through.
            if (!float.IsFinite(score) || score < confidenceThreshold)
                continue;
            var centerX = values[anchor];
            var centerY = values[anchors + anchor];
            var halfWidth = values[2 * anchors + anchor] / 2;
            var halfHeight = values[3 * anchors + anchor] / 2;
            // Example: cx 100, w 40 gives left 80 and right 120 in input pixels before mapping to
            // the source.
            var bounds = transform.ToSource(new DetectionBounds(centerX - halfWidth, centerY - halfHeight, centerX + halfWidth, centerY + halfHeight));
            if (bounds.Width > 0 && bounds.Height > 0)
                candidates.Add(new YoloDetection(best, classes[best].Name, score, bounds));
        }

        // Greedy NMS within each class, highest confidence first, capped at MaximumDetections.
        var kept = new List<YoloDetection>();
        foreach (var candidate in candidates.OrderByDescending(static item => item.Confidence))
        {
            // The cap counts kept boxes across all classes, not per class.
            if (kept.Count >= MacV77YoloContract.MaximumDetections)
                break;
            // Only an overlap strictly above the threshold suppresses, so boxes of different
            // classes never suppress each other.
            if (!kept.Any(other => other.ClassIndex == candidate.ClassIndex && Iou(other.Bounds, candidate.Bounds) > MacV77YoloContract.IouThreshold))
                kept.Add(candidate);
        }
        return kept;
    }

    private static float Iou(DetectionBounds left, DetectionBounds right)
    {
        var width = Math.Min(left.Right, right.Right) - Math.Max(left.Left, right.Left);
        var height = Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top);
        // Example: (0,0,10,10) against (5,0,15,10) has intersection 50 and union 150, so IoU is
        // 1/3.
        if (width <= 0 || height <= 0)
            return 0;
        var intersection = width * height;
        return intersection / (left.Area + right.Area - intersection);
    }
}
