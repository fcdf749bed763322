/*
 * Reads text from a whole BGRA frame. Recognize prepares the frame, builds a normalized tensor
 * whose sides are multiples of 32, and runs the detection model inside a lock. It then turns the
 * probability map into ordered quadrilaterals, crops each one, lets the orientation classifier
 * turn it upright, and recognizes all crops in one batch. Lines scoring below 0.5 are dropped, and
 * the remaining polygons are mapped back to the caller's frame. The lock and the disposed flag are
 * shared by detection runs and Dispose.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace BrineVel.Inference.Ocr;

/// <summary>
/// Whole-frame RapidOCR chain: frame preparation, DBNet text detection, crop and rotate,
/// orientation, batched line recognition, and boxes restored to frame coordinates.
/// </summary>
public sealed class RapidOcrEngine : IRapidOcrEngine
{
    /// <summary>RapidOCR detection settings (limit_side_len/limit_type min, thresholds, unclip_ratio).</summary>
    internal const int DetectionLimitSide = 736;
    /// <summary>
    /// Map pixels above this probability count as text.
    /// </summary>
    internal const float BinaryThreshold = 0.3f;
    /// <summary>
    /// Minimum mean probability inside an unexpanded box.
    /// </summary>
    internal const float BoxThreshold = 0.5f;
    /// <summary>
    /// Scales the outward expansion distance computed in DetectTextBoxes.
    /// </summary>
    internal const float UnclipRatio = 1.6f;
    /// <summary>
    /// Caps the contours examined, taken in FindContours order before any filtering.
    /// </summary>
    internal const int MaximumCandidates = 1000;
    /// <summary>
    /// Applied three times: below 3 on the raw rectangle, below 5 on the expanded one, and 3 or
    /// less on the truncated frame-space edges.
    /// </summary>
    internal const int MinimumBoxSide = 3;
    /// <summary>
    /// Recognized lines below this confidence are left out of the result.
    /// </summary>
    internal const float TextScoreThreshold = 0.5f;

    /// <summary>
    /// Used only while gate is held.
    /// </summary>
    private readonly InferenceSession detection;
    private readonly OnnxDynamicContract? detectionContract;
    private readonly RapidOcrOrientationClassifier orientation;
    private readonly RapidOcrLineRecognizer recognizer;
    /// <summary>
    /// Serializes detection runs with Dispose, so a session is never disposed mid-run.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;

    public RapidOcrEngine(VerifiedModelPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var assets = RapidOcrAssetSet.FromPackage(package);
        // When the package carries no dynamic contract this is null, and the input shape goes
        // unchecked.
        detectionContract = assets.DetectionModel.DynamicContract;
        detection = VerifiedFileReader.CreateOrtSession(assets.DetectionModel);
        try
        {
            // Recognize relies on Single() for both the input name and the output, so exactly one
            // of each is required.
            if (detection.InputMetadata.Count != 1 || detection.OutputMetadata.Count != 1)
                throw new ModelPackageException("RapidOCR 检测模型输入输出数量不符合批准契约。");
            // Both reuse this asset set: reading it opens a session on the recognition model.
            orientation = new RapidOcrOrientationClassifier(assets);
            recognizer = new RapidOcrLineRecognizer(assets);
        }
        catch
        {
            // orientation is still null if its own constructor threw. If the recognizer failed,
            // the classifier and the detection session are released before rethrowing.
            orientation?.Dispose();
            detection.Dispose();
            throw;
        }
    }

    public IReadOnlyList<OcrTextLine> Recognize(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Yields a padded, rescaled image plus the padding and restore scales used at the end.
        var prepared = RapidOcrFramePreprocessor.Prepare(bgra, width, height, stride);
        var tensor = CreateDetectionTensor(prepared.Image);
        // Shape validation happens before taking the lock, so a bad shape never blocks other
        // callers.
        detectionContract?.ValidateInput(tensor.Tensor.Batch, tensor.Tensor.Height, tensor.Tensor.Width, "rapidocr-detection");
        float[] map;
        lock (gate)
        {
            // Checking inside the lock means a concurrent Dispose either happens first and throws
            // here, or waits for this run.
            ObjectDisposedException.ThrowIf(disposed, this);
            var dense = new DenseTensor<float>(tensor.Tensor.Data, tensor.Tensor.Dimensions, reverseStride: false);
            using var outputs = detection.Run([NamedOnnxValue.CreateFromTensor(detection.InputNames.Single(), dense)]);
            var output = outputs.Single().AsTensor<float>();
            var dimensions = output.Dimensions.ToArray();
            // The map must be [1,1,H,W] with the tensor's own height and width, because
            // post-processing indexes it as a single plane.
            if (dimensions.Length != 4 || dimensions[0] != 1 || dimensions[1] != 1 || dimensions[2] != tensor.Tensor.Height || dimensions[3] != tensor.Tensor.Width)
                throw new ModelPackageException("RapidOCR 检测输出维度无效：[" + string.Join(',', dimensions) + "]");
            // Copying the output lets the session outputs be released and post-processing run
            // outside the lock.
            map = output.ToArray();
        }
        var boxes = DetectTextBoxes(map, tensor.Tensor.Width, tensor.Tensor.Height, tensor.ScaleX, tensor.ScaleY, prepared.Image.Width, prepared.Image.Height);
        // An empty frame skips orientation and recognition entirely.
        if (boxes.Count == 0)
            return [];

        var crops = new OcrImageBuffer[boxes.Count];
        for (var index = 0; index < boxes.Count; index++)
            crops[index] = orientation.ClassifyAndRotate(CropRotated(prepared.Image, boxes[index].Box)).Image;
        var texts = recognizer.RecognizeLines(crops);
        var lines = new List<OcrTextLine>(boxes.Count);
        for (var index = 0; index < boxes.Count; index++)
        {
            // Dropped lines leave the output shorter than the box list while keeping sorted order.
            if (texts[index].Confidence < TextScoreThreshold)
                continue;
            // Padding is removed before the restore scale, as RapidOcrFramePreprocessor requires.
            var polygon = boxes[index].Box.Points
                .Select(point => ((point.X - prepared.PaddingLeft) * prepared.RestoreScaleX, (point.Y - prepared.PaddingTop) * prepared.RestoreScaleY))
                .ToArray();
            lines.Add(new OcrTextLine(texts[index].Text, texts[index].Confidence, polygon));
        }
        return lines;
    }

    /// <summary>
    /// Scales the prepared frame so its shorter side is at least 736 (sides rounded to multiples of
    /// 32) and normalizes BGR with the ImageNet mean and deviation. ScaleX/Y map the detection map
    /// back to the prepared frame.
    /// </summary>
    internal static OcrDetectionTensor CreateDetectionTensor(OcrImageBuffer image)
    {
        // Rejects a buffer too small for its width, height and stride before OpenCV reads it.
        OcrImageGeometry.Validate(image.Bgra, image.Width, image.Height, image.Stride);
        // Only frames with a shorter side below 736 are enlarged. Example: 1280×720 gives ratio
        // 736/720, so 1308 rounds to 1312 and 720 becomes 736. The scales are then 1280/1312 and
        // 720/736.
        var ratio = Math.Min(image.Width, image.Height) < DetectionLimitSide ? DetectionLimitSide / (double)Math.Min(image.Width, image.Height) : 1d;
        // Math.Max keeps a side from rounding down to 0.
        var resizedWidth = Math.Max(32, (int)Math.Round((int)(image.Width * ratio) / 32d) * 32);
        var resizedHeight = Math.Max(32, (int)Math.Round((int)(image.Height * ratio) / 32d) * 32);
        // The stride is honoured, so padded rows are read correctly; alpha is discarded by the
        // conversion.
        using var source = Mat.FromPixelData(image.Height, image.Width, MatType.CV_8UC4, image.Bgra, image.Stride);
        using var bgr = new Mat();
        Cv2.CvtColor(source, bgr, ColorConversionCodes.BGRA2BGR);
        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new Size(resizedWidth, resizedHeight));
        // Pixels come back row-major, so index y*width+x matches the plane layout below.
        resized.GetArray(out Vec3b[] pixels);
        ReadOnlySpan<float> mean = [0.485f, 0.456f, 0.406f];
        ReadOnlySpan<float> deviation = [0.229f, 0.224f, 0.225f];
        var plane = resizedWidth * resizedHeight;
        var data = new float[3 * plane];
        for (var index = 0; index < plane; index++)
        {
            // Channel-first planes in B, G, R order, each scaled to 0..1 before normalization.
            data[index] = (pixels[index].Item0 / 255f - mean[0]) / deviation[0];
            data[plane + index] = (pixels[index].Item1 / 255f - mean[1]) / deviation[1];
            data[2 * plane + index] = (pixels[index].Item2 / 255f - mean[2]) / deviation[2];
        }
        // The scales are prepared size over tensor size, mapping tensor coordinates back to the
        // prepared frame.
        return new(new ImageTensor(data, 1, 3, resizedHeight, resizedWidth), image.Width / (float)resizedWidth, image.Height / (float)resizedHeight);
    }

    /// <summary>
    /// DBNet post-processing: binarize the probability map, dilate, take each contour's minimum
    /// rectangle, score it by the mean probability inside, expand it by area × 1.6 / perimeter, map
    /// it to the prepared frame, and sort the boxes top to bottom, then left to right.
    /// </summary>
    internal static IReadOnlyList<OcrDetectionCandidate> DetectTextBoxes(float[] map, int mapWidth, int mapHeight, float scaleX, float scaleY, int frameWidth, int frameHeight)
    {
        using var probability = Mat.FromPixelData(mapHeight, mapWidth, MatType.CV_32FC1, map);
        using var binary = new Mat();
        // The result is 0 or 255 as floats, so the byte conversion below keeps the values exactly.
        Cv2.Threshold(probability, binary, BinaryThreshold, 255, ThresholdTypes.Binary);
        using var mask = new Mat();
        binary.ConvertTo(mask, MatType.CV_8UC1);
        // A 2×2 all-ones kernel grows regions by one pixel, joining nearly touching strokes.
        using var kernel = new Mat(2, 2, MatType.CV_8UC1, Scalar.All(1));
        Cv2.Dilate(mask, mask, kernel);
        // List mode returns every contour flat, with no hierarchy; the hierarchy is discarded.
        Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        var candidates = new List<OcrDetectionCandidate>();
        foreach (var contour in contours.Take(MaximumCandidates))
        {
            var rectangle = Cv2.MinAreaRect(contour);
            if (Math.Min(rectangle.Size.Width, rectangle.Size.Height) < MinimumBoxSide)
                continue;
            // Scoring uses the unexpanded box in map coordinates.
            var score = BoxScore(probability, MiniBox(rectangle));
            if (score < BoxThreshold)
                continue;
            // The offset of a rectangle by the unclip distance has exactly this minimum rectangle.
            var distance = rectangle.Size.Width * rectangle.Size.Height * UnclipRatio / (2 * (rectangle.Size.Width + rectangle.Size.Height));
            var expanded = new RotatedRect(rectangle.Center, new Size2f(rectangle.Size.Width + 2 * distance, rectangle.Size.Height + 2 * distance), rectangle.Angle);
            if (Math.Min(expanded.Size.Width, expanded.Size.Height) < MinimumBoxSide + 2)
                continue;
            // Corners are scaled to the prepared frame, rounded, clamped inside it, then reordered
            // because clamping can change their order.
            var points = OrderClockwise(MiniBox(expanded)
                .Select(point => new Point2f(
                    Math.Clamp((float)Math.Round(point.X * scaleX), 0, frameWidth - 1),
                    Math.Clamp((float)Math.Round(point.Y * scaleY), 0, frameHeight - 1)))
                .ToArray());
            // Edge lengths are truncated to whole pixels before the comparison.
            if ((int)Distance(points[0], points[1]) <= MinimumBoxSide || (int)Distance(points[0], points[3]) <= MinimumBoxSide)
                continue;
            candidates.Add(new OcrDetectionCandidate(new OcrQuadrilateral(points.Select(static point => (point.X, point.Y)).ToArray()), score));
        }
        // Each box is keyed by its first (top-left) point.
        var sorted = candidates.OrderBy(static item => item.Box.Points[0].Y).ThenBy(static item => item.Box.Points[0].X).ToList();
        // Boxes on one line (top edges less than 10 px apart) are put back into left-to-right order.
        for (var index = 0; index < sorted.Count - 1; index++)
        {
            // Walks back from each new pair, swapping neighbours until one is in order, like one
            // insertion-sort pass. The 10 px tolerance is in prepared-frame pixels.
            for (var other = index; other >= 0; other--)
            {
                var left = sorted[other].Box.Points[0];
                var right = sorted[other + 1].Box.Points[0];
                if (Math.Abs(right.Y - left.Y) < 10 && right.X < left.X)
                    (sorted[other], sorted[other + 1]) = (sorted[other + 1], sorted[other]);
                else
                    break;
            }
        }
        return sorted;
    }

    /// <summary>Perspective crop of one box, turned upright when it is at least 1.5 times taller than wide.</summary>
    internal static OcrImageBuffer CropRotated(OcrImageBuffer image, OcrQuadrilateral box)
    {
        var points = box.Points.Select(static point => new Point2f(point.X, point.Y)).ToArray();
        // Each output side takes the longer of its two opposite edges, truncated to int.
        var width = (int)Math.Max(Distance(points[0], points[1]), Distance(points[2], points[3]));
        var height = (int)Math.Max(Distance(points[0], points[3]), Distance(points[1], points[2]));
        using var source = Mat.FromPixelData(image.Height, image.Width, MatType.CV_8UC4, image.Bgra, image.Stride);
        // Destination corners follow the top-left, top-right, bottom-right, bottom-left order
        // produced by OrderClockwise.
        using var transform = Cv2.GetPerspectiveTransform(points, [new(0, 0), new(width, 0), new(width, height), new(0, height)]);
        using var crop = new Mat();
        // Replicate border fills samples that fall outside the frame with edge pixels.
        Cv2.WarpPerspective(source, crop, transform, new Size(width, height), InterpolationFlags.Cubic, BorderTypes.Replicate);
        // Example: a 30×60 crop has ratio 2.0, so it is rotated counter-clockwise into a
        // horizontal strip.
        if (height / (double)width < 1.5)
            return OcrImageGeometry.FromBgraMat(crop);
        using var upright = new Mat();
        Cv2.Rotate(crop, upright, RotateFlags.Rotate90Counterclockwise);
        return OcrImageGeometry.FromBgraMat(upright);
    }

    /// <summary>
    /// Repeated calls return early. Taking the lock waits out any in-flight detection run.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            detection.Dispose();
            orientation.Dispose();
            recognizer.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>Mean map probability inside the box, over the box's bounding rectangle.</summary>
    private static float BoxScore(Mat probability, Point2f[] box)
    {
        // The box's bounding rectangle is clamped to the map, so corners outside the map still
        // give a valid region.
        var left = Math.Clamp((int)Math.Floor(box.Min(static point => point.X)), 0, probability.Width - 1);
        var right = Math.Clamp((int)Math.Ceiling(box.Max(static point => point.X)), 0, probability.Width - 1);
        var top = Math.Clamp((int)Math.Floor(box.Min(static point => point.Y)), 0, probability.Height - 1);
        var bottom = Math.Clamp((int)Math.Ceiling(box.Max(static point => point.Y)), 0, probability.Height - 1);
        using var mask = new Mat(bottom - top + 1, right - left + 1, MatType.CV_8UC1, Scalar.All(0));
        // Polygon corners are shifted into region-local coordinates and truncated to whole pixels.
        Cv2.FillPoly(mask, [box.Select(point => new Point((int)(point.X - left), (int)(point.Y - top))).ToArray()], Scalar.All(1));
        using var region = new Mat(probability, new Rect(left, top, right - left + 1, bottom - top + 1));
        // Only pixels set in the mask contribute to the mean.
        return (float)Cv2.Mean(region, mask).Val0;
    }

    /// <summary>Corners of a rotated rectangle as top-left, top-right, bottom-right, bottom-left.</summary>
    private static Point2f[] MiniBox(RotatedRect rectangle)
    {
        // The two leftmost corners are split by Y into top and bottom, and likewise the two
        // rightmost. On equal Y the later-sorted point becomes the top.
        var points = rectangle.Points().OrderBy(static point => point.X).ToArray();
        var (topLeft, bottomLeft) = points[1].Y > points[0].Y ? (points[0], points[1]) : (points[1], points[0]);
        var (topRight, bottomRight) = points[3].Y > points[2].Y ? (points[2], points[3]) : (points[3], points[2]);
        return [topLeft, topRight, bottomRight, bottomLeft];
    }

    private static Point2f[] OrderClockwise(Point2f[] points)
    {
        // Same left/right split as MiniBox, but each side is sorted by Y, so the smaller Y comes
        // first.
        var byX = points.OrderBy(static point => point.X).ToArray();
        var left = byX[..2].OrderBy(static point => point.Y).ToArray();
        var right = byX[2..].OrderBy(static point => point.Y).ToArray();
        return [left[0], right[0], right[1], left[1]];
    }

    private static float Distance(Point2f left, Point2f right) => (float)Math.Sqrt((left.X - right.X) * (left.X - right.X) + (left.Y - right.Y) * (left.Y - right.Y));
}
