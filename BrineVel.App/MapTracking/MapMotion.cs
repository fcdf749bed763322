using BrineVel.App.Minimap;
using OpenCvSharp;

namespace BrineVel.App.MapTracking;

/// <summary>
/// Frame-to-frame motion and terrain checks for the large map, on frames of any size. Poses are
/// 2x3 affine arrays mapping reference-map pixels to capture pixels, as in MinimapTracker.
/// </summary>
internal static class MapMotion
{
    /// <summary>
    /// Always returns a new Mat that the caller must dispose.
    /// </summary>
    internal static Mat Gray(Mat source) => MinimapTracker.Gray(source);

    /// <summary>
    /// Applies b first and then a.
    /// </summary>
    internal static double[] Compose(double[] a, double[] b) => MinimapTracker.Compose(a, b);

    /// <summary>
    /// Tracks corners from the previous frame with forward-backward optical flow and fits a
    /// north-up similarity; the pose is carried forward through that motion.
    /// </summary>
    internal static bool TryFollow(Mat previous, Mat current, double[] pose, out double[] next)
    {
        next = pose;
        if (previous.Size() != current.Size() || previous.Empty()) return false;
        Point2f[] points = Cv2.GoodFeaturesToTrack(previous, 600, .01, 12, null!, 3, false, .04);
        if (points.Length < 30) return false;
        Point2f[] forward = [], backward = [];
        Cv2.CalcOpticalFlowPyrLK(previous, current, points, ref forward, out var status, out _,
            new Size(21, 21), 3, null, OpticalFlowFlags.None, .0001);
        Cv2.CalcOpticalFlowPyrLK(current, previous, forward, ref backward, out var backStatus, out _,
            new Size(21, 21), 3, null, OpticalFlowFlags.None, .0001);
        // Each point must come back within 1 px and stay inside the frame.
        var indices = Enumerable.Range(0, points.Length).Where(i => status[i] != 0 && backStatus[i] != 0 &&
            MinimapTracker.Distance(points[i], backward[i]) < 1 && forward[i].X >= 0 && forward[i].Y >= 0 &&
            forward[i].X < current.Width && forward[i].Y < current.Height).ToArray();
        if (indices.Length < 25) return false;
        using var source = InputArray.Create(indices.Select(i => points[i]).ToArray());
        using var target = InputArray.Create(indices.Select(i => forward[i]).ToArray());
        using var inliers = new Mat();
        using var transform = Cv2.EstimateAffinePartial2D(source, target, inliers, RobustEstimationAlgorithms.RANSAC, 1.5, 2000, .995);
        if (transform is null || transform.Empty()) return false;
        var kept = Enumerable.Range(0, indices.Length).Count(n => inliers.At<byte>(n) != 0);
        var motion = MinimapTracker.Array(transform);
        double scale = Math.Sqrt(motion[0] * motion[0] + motion[3] * motion[3]);
        // The large map only pans and zooms: rotation, a wild zoom step or a weak inlier share
        // means the view changed rather than moved.
        if (motion.Any(v => !double.IsFinite(v)) || kept < 22 || kept < indices.Length * .7 ||
            scale is < .8 or > 1.25 || Math.Abs(Math.Atan2(motion[3], motion[0])) > .02) return false;
        next = Compose(motion, pose);
        return true;
    }

    /// <summary>
    /// The reference warped by the pose must correlate with the frame on most textured patches of
    /// a grid; dense uses a finer grid for maps with small detail.
    /// </summary>
    internal static bool TerrainAgrees(Mat reference, Mat current, double[] transform, bool dense = false) =>
        Agrees(reference, current, transform, dense ? 10 : 6, 5, .6);

    /// <summary>
    /// A building reference covers only part of the frame, so fewer patches carry it.
    /// </summary>
    internal static bool FloorTerrainAgrees(Mat reference, Mat current, double[] transform) =>
        Agrees(reference, current, transform, 8, 3, .5);

    private static bool Agrees(Mat reference, Mat current, double[] transform, int grid, int minimum, double share)
    {
        using var matrix = MinimapTracker.Matrix(transform);
        using var warped = new Mat();
        Cv2.WarpAffine(reference, warped, matrix, current.Size());
        int side = Math.Max(16, Math.Min(current.Width, current.Height) / (grid * 2)), textured = 0, matched = 0;
        for (int row = 0; row < grid; row++)
            for (int column = 0; column < grid; column++)
            {
                var rect = new Rect((int)((column + .5) * current.Width / grid) - side / 2, (int)((row + .5) * current.Height / grid) - side / 2, side, side);
                if (rect.X < 0 || rect.Y < 0 || rect.Right > current.Width || rect.Bottom > current.Height) continue;
                var score = PatchScore(warped, current, rect);
                // Flat patches, including those outside the warped reference, say nothing.
                if (score is null) continue;
                textured++;
                if (score >= .5) matched++;
            }
        return matched >= minimum && matched >= textured * share;
    }

    /// <summary>
    /// Normalised correlation between the frame and the warped reference in a square of radius r
    /// around a capture point; -1 when either side is flat or the square leaves the frame.
    /// </summary>
    internal static double Correlation(Mat reference, Mat gray, double[] transform, double x, double y, int r)
    {
        var rect = new Rect((int)Math.Round(x) - r, (int)Math.Round(y) - r, 2 * r, 2 * r);
        if (rect.X < 0 || rect.Y < 0 || rect.Right > gray.Width || rect.Bottom > gray.Height) return -1;
        // Only the square is warped: shifting the pose by the square's corner puts it at the origin.
        using var matrix = MinimapTracker.Matrix(Compose([1, 0, -rect.X, 0, 1, -rect.Y], transform));
        using var warped = new Mat();
        Cv2.WarpAffine(reference, warped, matrix, rect.Size);
        using var patch = new Mat(gray, rect);
        return PatchScore(warped, patch, new Rect(0, 0, rect.Width, rect.Height)) ?? -1;
    }

    /// <summary>
    /// A pointer over a marker hides its centre, so four squares around it are compared instead;
    /// three of them must agree.
    /// </summary>
    internal static bool MarkerSurroundingsAgree(Mat reference, Mat gray, double[] transform, double x, double y) =>
        new[] { (-40, 0), (40, 0), (0, -40), (0, 40) }.Count(o => Correlation(reference, gray, transform, x + o.Item1, y + o.Item2, 20) >= .45) >= 3;

    private static double? PatchScore(Mat a, Mat b, Rect rect)
    {
        using var left = new Mat(a, rect);
        using var right = new Mat(b, rect);
        Cv2.MeanStdDev(left, out _, out var sa);
        Cv2.MeanStdDev(right, out _, out var sb);
        if (sa.Val0 < 4 || sb.Val0 < 4) return null;
        using var score = new Mat();
        Cv2.MatchTemplate(left, right, score, TemplateMatchModes.CCoeffNormed);
        return score.At<float>(0, 0);
    }
}
