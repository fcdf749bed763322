/*
 * Estimates, frame by frame, the 2×3 affine pose that maps a grayscale reference map onto a
 * 350×350 circular minimap capture, restricted to scale plus translation with no rotation. Process
 * is the entry point: it follows the last pose with optical flow between consecutive frames,
 * periodically re-registers the frame against the reference with SIFT matches, and checks every
 * candidate by patch correlation against the warped reference. State carried between calls
 * (previous frame, pose, confirmation count, timestamps) requires strictly increasing timestamps,
 * and Reset clears it whenever the sequence breaks. Poses are six doubles in row-major order,
 * converted to and from OpenCV matrices by Array and Matrix.
 */
using System.Collections.Immutable;
using OpenCvSharp;
using OpenCvSharp.Features2D;

namespace BrineVel.App.Minimap;

/// <summary>
/// Owns native OpenCV objects (reference image, descriptors, SIFT detector, FLANN matcher, previous
/// frame); Dispose releases them and Process throws once disposed.
/// </summary>
sealed class MinimapTracker : IDisposable
{
    /// <summary>
    /// Every frame must be exactly Edge×Edge, so the minimap centre used throughout is (175,175).
    /// </summary>
    internal const int Edge = 350;
    readonly Mat reference;
    /// <summary>
    /// Top-left of the cropped region, used to shift the output pose back to uncropped reference
    /// coordinates.
    /// </summary>
    readonly Point referenceOrigin;
    readonly KeyPoint[] keys;
    readonly Mat descriptors = new();
    readonly SIFT sift = SIFT.Create(25_000, 3, 0.015, 10, 1.6);
    readonly FlannBasedMatcher matcher = new();
    /// <summary>
    /// Grayscale copy of the last processed frame, the source image for optical-flow following.
    /// </summary>
    Mat? previous;
    /// <summary>
    /// Row-major 2×3 affine mapping reference coordinates to minimap pixels, or null when nothing
    /// is accepted.
    /// </summary>
    double[]? pose;
    /// <summary>
    /// Counts consecutive accepted frames; a pose is published only when it reaches 2.
    /// </summary>
    int confirmed;
    double lastTime = double.NegativeInfinity;
    double verifiedAt = double.NegativeInfinity;
    double lastAttempt = double.NegativeInfinity;
    bool disposed;

    /// <summary>
    /// Crops the reference to region (whole image when null), converts it to gray, extracts SIFT
    /// features and trains the matcher once.
    /// </summary>
    internal MinimapTracker(Mat reference, Rect? region = null)
    {
        // Sets OpenCV's worker-thread count for the whole process, not just this instance.
        Cv2.SetNumThreads(2);
        using var source = new Mat(reference, region ?? new Rect(0, 0, reference.Width, reference.Height));
        referenceOrigin = region?.TopLeft ?? new();
        this.reference = Gray(source);
        try
        {
            sift.DetectAndCompute(this.reference, null, out keys, descriptors);
            // Fewer than 30 keypoints throws; the catch block then disposes the native objects
            // before rethrowing.
            if (keys.Length < 30)
                throw new InvalidDataException("参考地图缺少地形特征。");
            matcher.Add([descriptors]);
            matcher.Train();
        }
        catch
        {
            matcher.Dispose();
            descriptors.Dispose();
            sift.Dispose();
            this.reference.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Clears per-sequence state only; the reference and its trained matcher are kept.
    /// </summary>
    internal void Reset()
    {
        previous?.Dispose();
        previous = null;
        pose = null;
        confirmed = 0;
        lastTime = verifiedAt = lastAttempt = double.NegativeInfinity;
    }

    /// <summary>
    /// The result carries a pose only after two consecutive accepted frames; otherwise it carries
    /// null plus a state string explaining why.
    /// </summary>
    internal TrackingResult Process(Mat image, double seconds)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Wrong size or a non-finite timestamp resets all tracking state.
        if (image.Width != Edge || image.Height != Edge || !double.IsFinite(seconds))
        {
            Reset();
            return new(null, "invalid_frame", 0, 0, 0, 0);
        }
        if (seconds <= lastTime)
        {
            Reset();
            return new(null, "out_of_order_frame", 0, 0, 0, 0);
        }
        // A gap over 0.4 s drops the old pose, because optical flow cannot bridge large motion.
        // The first frame also takes this branch, since lastTime starts at negative infinity.
        if (seconds - lastTime > .4) Reset();
        using var gray = Gray(image);
        // With no rim detected the state is reset, but lastTime is still advanced so later frames
        // are not rejected as out of order.
        if (!RimVisible(gray))
        {
            Reset();
            lastTime = seconds;
            return new(null, "minimap_not_visible", 0, 0, clock.Elapsed.TotalMilliseconds, 0);
        }
        using var mask = TerrainMask(image);
        double[]? accepted = null;
        string state = "searching";
        int inliers = 0;
        double error = 0, jump = 0;

        // Cheap path: optical flow from the previous frame, accepted only if the terrain agrees.
        if (pose is not null && previous is not null &&
            Follow(previous, gray, mask, pose, out var next) && TerrainAgrees(reference, gray, next!))
            accepted = next;

        // Full registration runs when following failed or the last verification is at least 0.8 s
        // old. Failed searches are throttled to one every 0.25 s, but a due re-verification of a
        // followed pose is never throttled.
        if (accepted is null || seconds - verifiedAt >= .8)
        {
            if (seconds - lastAttempt >= .25 || accepted is not null)
            {
                lastAttempt = seconds;
                var result = Register(gray, mask);
                inliers = result.Inliers;
                error = result.Error;
                if (result.Pose is { } candidate && TerrainAgrees(reference, gray, candidate))
                {
                    // If registration moves the followed pose by more than 5 px, confirmation
                    // restarts as "relocalizing". A registration after a failed follow also
                    // restarts the count. Either way the registered pose replaces the followed
                    // one.
                    if (accepted is not null)
                    {
                        jump = PoseDistance(accepted, candidate);
                        if (jump > 5)
                        {
                            confirmed = 0;
                            state = "relocalizing";
                        }
                    }
                    else confirmed = 0;
                    accepted = candidate;
                    verifiedAt = seconds;
                    if (state != "relocalizing") state = "registered";
                }
            }
        }
        // A pose not verified within 1.2 s is withdrawn. Example: a fresh registration gives
        // confirmed=1 and state "confirming"; a successful follow on the next frame raises it to 2
        // and publishes the pose.
        if (accepted is not null && seconds - verifiedAt <= 1.2)
        {
            confirmed++;
            if (state == "searching") state = "tracking";
        }
        else
        {
            accepted = null;
            confirmed = 0;
            state = "hidden_unconfirmed";
        }

        previous?.Dispose();
        previous = gray.Clone();
        pose = accepted;
        lastTime = seconds;
        // Composes with a translation by minus the crop origin, so the published pose takes
        // uncropped reference coordinates.
        var player = accepted is null ? null : Compose(accepted, [1, 0, -referenceOrigin.X, 0, 1, -referenceOrigin.Y]);
        return new(confirmed >= 2 ? player : null,
            accepted is not null && confirmed < 2 ? "confirming" : state,
            inliers, error, clock.Elapsed.TotalMilliseconds, jump);
    }

    /// <summary>
    /// Detects SIFT features inside the terrain mask, then delegates to the descriptor overload.
    /// </summary>
    internal TrackingResult Register(Mat gray, Mat? mask)
    {
        using var features = new Mat();
        sift.DetectAndCompute(gray, mask, out var observed, features);
        return Register(observed, features);
    }

    /// <summary>
    /// Returns a reference→minimap pose, or null with the name of the first check that failed.
    /// Inliers counts RANSAC inliers, and Error holds the held-out error at the 80% position.
    /// </summary>
    TrackingResult Register(KeyPoint[] observed, Mat desc)
    {
        if (desc.Rows < 16) return new(null, "few_features", 0, 0, 0, 0);
        // Lowe ratio test at 0.72, then keeps only the closest match per reference keypoint, so no
        // reference point is used twice.
        var matches = matcher.KnnMatch(desc, 2)
            .Where(m => m.Length == 2 && m[0].Distance < .72 * m[1].Distance)
            .Select(m => m[0]).GroupBy(m => m.TrainIdx).Select(g => g.MinBy(m => m.Distance)!).ToArray();
        if (matches.Length < 18) return new(null, "few_matches", matches.Length, 0, 0, 0);
        var from = matches.Select(m => observed[m.QueryIdx].Pt).ToArray();
        var to = matches.Select(m => keys[m.TrainIdx].Pt).ToArray();
        // Every fourth match is held out from fitting and used only to validate the result.
        var calibration = Enumerable.Range(0, matches.Length).Where(i => i % 4 != 0).ToArray();
        var heldOut = Enumerable.Range(0, matches.Length).Where(i => i % 4 == 0).ToArray();
        using var source = InputArray.Create(calibration.Select(i => from[i]).ToArray());
        using var target = InputArray.Create(calibration.Select(i => to[i]).ToArray());
        using var inliers = new Mat();
        // RANSAC with a 4 px threshold maps minimap points to reference points; the matrix is used
        // only to reject rotation and to choose inliers.
        using var matrix = Cv2.EstimateAffinePartial2D(source, target, inliers,
            RobustEstimationAlgorithms.RANSAC, 4, 5000, .999);
        if (matrix is null || matrix.Empty()) return new(null, "no_transform", 0, 0, 0, 0);
        var selected = calibration.Where((_, n) => inliers.At<byte>(n) != 0).ToArray();
        var candidate = Array(matrix);
        // Rotation above 0.025 rad is rejected because minimap and reference must share
        // orientation.
        if (Math.Abs(Math.Atan2(candidate[3], candidate[0])) > .025 || selected.Length < 12)
            return new(null, "rotated_map_rejected", selected.Length, 0, 0, 0);
        // Refits the inliers as pure scale plus translation, then inverts it so the candidate maps
        // reference→minimap.
        var pose = FitUpright(from, to, selected);
        using var poseMatrix = Matrix(pose);
        using var inverseMatrix = new Mat();
        Cv2.InvertAffineTransform(poseMatrix, inverseMatrix);
        candidate = Array(inverseMatrix);
        double scale = candidate[0];
        // The inverted scale must lie in [0.14, 1.7], and inliers must be at least 60% of the
        // calibration matches.
        if (candidate.Any(v => !double.IsFinite(v)) || scale is < .14 or > 1.7 || selected.Length < 12 ||
            selected.Length < calibration.Length * .6)
            return new(null, "geometry_rejected", selected.Length, 0, 0, 0);
        var heldOutErrors = heldOut
            .Select(i => Distance(Transform(candidate, to[i]), from[i])).Order().ToArray();
        // Takes the element at 80% of the sorted list; with 5 held-out points, index
        // (int)(4×0.8)=3, the fourth smallest.
        double heldOutMedian = heldOutErrors[(int)((heldOutErrors.Length - 1) * .8)];
        var coveredPoints = selected.Select(i => from[i]).ToArray();
        if (heldOutMedian > 2.8 ||
            heldOutErrors.Count(e => e <= 3) < heldOut.Length * .7 ||
            !Spread(coveredPoints, .12, .35))
            return new(null, "holdout_or_coverage_rejected", selected.Length, heldOutMedian, 0, 0);
        // The minimap centre mapped into the reference must fall inside the reference image.
        var center = Transform(pose, new(175, 175));
        if (center.X < 0 || center.Y < 0 || center.X >= reference.Width || center.Y >= reference.Height)
            return new(null, "outside_reference", 0, 0, 0, 0);
        return new(candidate, "registered", selected.Length, heldOutMedian, 0, 0);
    }

    /// <summary>
    /// Registers precomputed features. High confidence needs at least 24 inliers with error ≤1.5,
    /// or, when focusedBuilding, at least 18 inliers with error ≤0.75.
    /// </summary>
    internal (bool Accepted, bool HighConfidence) FloorEvidence(Mat gray, KeyPoint[] observed, Mat descriptors,
        bool focusedBuilding = false)
    {
        var result = Register(observed, descriptors);
        bool accepted = result.Pose is { } candidate && TerrainAgrees(reference, gray, candidate);
        return (accepted, accepted &&
            ((result.Inliers >= 24 && result.Error <= 1.5) ||
             (focusedBuilding && result.Inliers >= 18 && result.Error <= 0.75)));
    }

    /// <summary>
    /// Always returns a new Mat owned by the caller: 1-channel input is copied, 4-channel is
    /// treated as BGRA, anything else as BGR.
    /// </summary>
    internal static Mat Gray(Mat source)
    {
        var result = new Mat();
        if (source.Channels() == 1) source.CopyTo(result);
        else Cv2.CvtColor(source, result, source.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
        return result;
    }

    /// <summary>
    /// Keeps a ring between radius 23 and 160 around the centre. For colour input it also blacks
    /// out pixels with saturation ≥100 and value ≥80 at any hue, grown by a 9×9 ellipse.
    /// </summary>
    internal static Mat TerrainMask(Mat image)
    {
        var mask = new Mat(Edge, Edge, MatType.CV_8UC1, Scalar.Black);
        Cv2.Circle(mask, new(175, 175), 160, Scalar.White, -1);
        Cv2.Circle(mask, new(175, 175), 23, Scalar.Black, -1);
        if (image.Channels() != 1)
        {
            using var bgr = new Mat();
            using var hsv = new Mat();
            using var marker = new Mat();
            if (image.Channels() == 4) Cv2.CvtColor(image, bgr, ColorConversionCodes.BGRA2BGR);
            else image.CopyTo(bgr);
            Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);
            Cv2.InRange(hsv, new Scalar(0, 100, 80), new Scalar(180, 255, 255), marker);
            using var dilate = Cv2.GetStructuringElement(MorphShapes.Ellipse, new(9, 9));
            Cv2.Dilate(marker, marker, dilate);
            mask.SetTo(Scalar.Black, marker);
        }
        return mask;
    }

    /// <summary>
    /// Tests radii 165 to 173 (the start is round(158×350/336)=165). A radius counts as rim when at
    /// least 72 of its 96 angular samples differ by more than 7 from the mean of the pixels 3 px
    /// inside and outside.
    /// </summary>
    internal static bool RimVisible(Mat gray)
    {
        if (gray.Width != Edge || gray.Height != Edge || gray.Channels() != 1) return false;
        for (int radius = (int)Math.Round(158 * 350d / 336); radius <= 173; radius++)
        {
            int sharp = 0;
            const int samples = 96;
            for (int n = 0; n < samples; n++)
            {
                double angle = n * Math.PI * 2 / samples;
                double Sample(int r) => gray.At<byte>(
                    Math.Clamp((int)Math.Round(175 + Math.Sin(angle) * r), 0, 349),
                    Math.Clamp((int)Math.Round(175 + Math.Cos(angle) * r), 0, 349));
                double local = Math.Abs(Sample(radius) - (Sample(radius - 3) + Sample(radius + 3)) / 2);
                if (local > 7) sharp++;
            }
            if (sharp >= 72) return true;
        }
        return false;
    }

    /// <summary>
    /// Tracks corners from before to current and composes the frame-to-frame motion onto pose. next
    /// stays an empty array whenever the method returns false.
    /// </summary>
    internal static bool Follow(Mat before, Mat current, Mat? mask, double[] pose, out double[]? next)
    {
        next = [];
        Point2f[] points = Cv2.GoodFeaturesToTrack(before, Edge, .01, 7, mask, 3, false, .04);
        if (points.Length < 30) return false;
        Point2f[] forward = [], backward = [];
        // Tracks forward and then back; a point survives only if both passes succeed, the round
        // trip lands within 1 px, and it ends inside radius 153 on a masked pixel.
        Cv2.CalcOpticalFlowPyrLK(before, current, points, ref forward, out var status, out _,
            new Size(21, 21), 3, null, OpticalFlowFlags.None, .0001);
        Cv2.CalcOpticalFlowPyrLK(current, before, forward, ref backward, out var backStatus, out _,
            new Size(21, 21), 3, null, OpticalFlowFlags.None, .0001);
        var indices = Enumerable.Range(0, points.Length).Where(i => status[i] != 0 && backStatus[i] != 0 &&
            Distance(points[i], backward[i]) < 1 && Inside(forward[i], 153) &&
            mask!.At<byte>((int)forward[i].Y, (int)forward[i].X) != 0).ToArray();
        if (indices.Length < 25) return false;
        using var source = InputArray.Create(indices.Select(i => points[i]).ToArray());
        using var target = InputArray.Create(indices.Select(i => forward[i]).ToArray());
        using var inliers = new Mat();
        using var transform = Cv2.EstimateAffinePartial2D(source, target, inliers,
            RobustEstimationAlgorithms.RANSAC, 1.2, 2000, .995);
        if (transform is null || transform.Empty()) return false;
        var selected = indices.Where((_, n) => inliers.At<byte>(n) != 0).ToArray();
        var matrix = Array(transform);
        // Between consecutive frames the scale must stay within 0.85–1.18 and rotation within 0.02
        // rad, and inliers must reach 22 and 75% of the tracked points.
        double scale = Math.Sqrt(matrix[0] * matrix[0] + matrix[3] * matrix[3]);
        if (matrix.Any(x => !double.IsFinite(x)) || selected.Length < 22 ||
            selected.Length < indices.Length * .75 ||
            !Spread(selected.Select(i => forward[i]).ToArray(), .15, .4) ||
            scale is < .85 or > 1.18 || Math.Abs(Math.Atan2(matrix[3], matrix[0])) > .02) return false;
        var upright = FitUpright(points, forward, selected);
        var errors = selected.Select(i => Distance(Transform(upright, points[i]), forward[i])).Order().ToArray();
        if (errors[(int)(errors.Length * .8)] > 1.2) return false;
        // Applies pose first, then the frame motion, giving reference→current.
        next = Compose(upright, pose);
        return true;
    }

    /// <summary>
    /// Least-squares fit of to ≈ s·from + t over the given indices. s = Σ(centred from·centred
    /// to)/Σ|centred from|², and t aligns the centroids. Coincident points make s NaN.
    /// </summary>
    static double[] FitUpright(Point2f[] from, Point2f[] to, int[] indices)
    {
        double ax = indices.Average(i => from[i].X), ay = indices.Average(i => from[i].Y);
        double bx = indices.Average(i => to[i].X), by = indices.Average(i => to[i].Y);
        double denominator = indices.Sum(i => Math.Pow(from[i].X - ax, 2) + Math.Pow(from[i].Y - ay, 2));
        double numerator = indices.Sum(i => (from[i].X - ax) * (to[i].X - bx) + (from[i].Y - ay) * (to[i].Y - by));
        double scale = denominator > 1e-9 ? numerator / denominator : double.NaN;
        return [scale, 0, bx - scale * ax, 0, scale, by - scale * ay];
    }

    /// <summary>
    /// Warps the reference into minimap space with pose and compares 32×32 patches on a 5×5 grid.
    /// After skipping points beyond radius 130 and the centre, 20 patches remain.
    /// </summary>
    internal static bool TerrainAgrees(Mat reference, Mat current, double[] pose)
    {
        using var matrix = Matrix(pose);
        using var warped = new Mat();
        Cv2.WarpAffine(reference, warped, matrix, new Size(Edge, Edge));
        var matched = new List<Point2f>();
        foreach (int y in new[] { 70, 122, 175, 228, 280 })
            foreach (int x in new[] { 70, 122, 175, 228, 280 })
            {
                var center = new Point2f(x, y);
                if (!Inside(center, 130) || Distance(center, new(175, 175)) < 35) continue;
                var rect = new Rect(x - 16, y - 16, 32, 32);
                using var a = new Mat(warped, rect);
                using var b = new Mat(current, rect);
                Cv2.MeanStdDev(a, out _, out var sa);
                Cv2.MeanStdDev(b, out _, out var sb);
                // Flat patches (standard deviation below 4) carry no terrain and are skipped, not
                // counted as mismatches.
                if (sa.Val0 < 4 || sb.Val0 < 4) continue;
                using var score = new Mat();
                // Equal-sized image and template produce a single normalized correlation value.
                Cv2.MatchTemplate(a, b, score, TemplateMatchModes.CCoeffNormed);
                if (score.At<float>(0, 0) >= .5) matched.Add(center);
            }
        // At least 5 patches must correlate at 0.5 or better, spread over a hull of at least
        // 12,250 px² and spanning at least 122.5 px in each axis.
        return matched.Count >= 5 && Spread(matched.ToArray(), .1, .35);
    }

    /// <summary>
    /// Requires at least 3 points, a convex-hull area of at least area×350², and an X and Y extent
    /// of at least span×350.
    /// </summary>
    static bool Spread(Point2f[] points, double area, double span)
    {
        if (points.Length < 3 ||
            Math.Abs(Cv2.ContourArea(Cv2.ConvexHull(points))) < Edge * Edge * area) return false;
        return points.Max(p => p.X) - points.Min(p => p.X) >= Edge * span &&
               points.Max(p => p.Y) - points.Min(p => p.Y) >= Edge * span;
    }

    internal static bool Inside(Point2f p, double radius = 155) => Distance(p, new(175, 175)) <= radius;
    internal static Point2f Transform(double[] m, Point2f p) =>
        new((float)(m[0] * p.X + m[1] * p.Y + m[2]), (float)(m[3] * p.X + m[4] * p.Y + m[5]));
    internal static double Distance(Point2f a, Point2f b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
    /// <summary>
    /// Reads a 2×3 CV_64F matrix row-major; element i is at row i/3, column i%3. Matrix is its
    /// inverse.
    /// </summary>
    internal static double[] Array(Mat m) => Enumerable.Range(0, 6).Select(i => m.At<double>(i / 3, i % 3)).ToArray();

    internal static Mat Matrix(double[] p)
    {
        var result = new Mat(2, 3, MatType.CV_64FC1);
        for (int i = 0; i < 6; i++) result.Set(i / 3, i % 3, p[i]);
        return result;
    }

    /// <summary>
    /// Returns a∘b: b is applied first, then a.
    /// </summary>
    internal static double[] Compose(double[] a, double[] b) =>
        [a[0] * b[0] + a[1] * b[3], a[0] * b[1] + a[1] * b[4],
         a[0] * b[2] + a[1] * b[5] + a[2],
         a[3] * b[0] + a[4] * b[3], a[3] * b[1] + a[4] * b[4],
         a[3] * b[2] + a[4] * b[5] + a[5]];

    /// <summary>
    /// Maps the grid corners (70,70)…(280,280) through b∘a⁻¹ and returns the largest displacement
    /// in minimap pixels.
    /// </summary>
    internal static double PoseDistance(double[] a, double[] b)
    {
        using var aMatrix = Matrix(a);
        using var inverse = new Mat();
        Cv2.InvertAffineTransform(aMatrix, inverse);
        double[] change = Compose(b, Array(inverse));
        return new Point2f[] { new(70, 70), new(280, 70), new(70, 280), new(280, 280) }
            .Max(p => Distance(p, Transform(change, p)));
    }

    /// <summary>
    /// Safe to call repeatedly; Reset releases the stored previous frame.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Reset();
        matcher.Dispose();
        descriptors.Dispose();
        sift.Dispose();
        reference.Dispose();
    }
}
