/*
 * Tests map tracking on synthetic textured maps drawn with a fixed random seed, so every run sees
 * the same image. Views come from warping the map with a six-value affine pose: a 350x350 minimap
 * crop for MinimapTracker, and a scaled full-map screen for MapRegistration and MapTrackingEngine.
 * The tests check that the tracker confirms on a second frame and follows a shift, that
 * registration finds where a map point lands on screen, and that the engine aligns in the
 * background before following a pan.
 */
using BrineVel.App.MapTracking;
using BrineVel.App.Minimap;
using OpenCvSharp;

namespace BrineVel.Tests.App;

public sealed class MapTrackingTests
{
    /// <summary>A seeded map of random blobs and bars, textured enough for SIFT and optical flow.</summary>
    private static Mat SyntheticMap(int size)
    {
        var random = new Random(7);
        var map = new Mat(size, size, MatType.CV_8UC3, new Scalar(90, 90, 90));
        // One shape per 900 pixels of area: a 700x700 map gets 490000 / 900 = 544 shapes.
        for (int n = 0; n < size * size / 900; n++)
        {
            var color = Scalar.All(random.Next(0, 256));
            var center = new Point(random.Next(size), random.Next(size));
            // A thickness of -1 fills the shape; even steps draw circles, odd steps draw
            // rectangles.
            if (n % 2 == 0) Cv2.Circle(map, center, random.Next(3, 14), color, -1);
            else Cv2.Rectangle(map, new Rect(center.X, center.Y, random.Next(4, 30), random.Next(4, 30)), color, -1);
        }
        // A light blur softens the hard edges of the drawn shapes.
        Cv2.GaussianBlur(map, map, new Size(3, 3), .8);
        return map;
    }

    private static Mat Warp(Mat map, double[] pose, Size size)
    {
        // The pose becomes the affine matrix that WarpAffine applies; areas outside the map are
        // filled with the background grey.
        using var matrix = MinimapTracker.Matrix(pose);
        var result = new Mat();
        Cv2.WarpAffine(map, result, matrix, size, InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(90, 90, 90));
        return result;
    }

    /// <summary>The minimap crop: the map under the pose, with the HUD's bright rim.</summary>
    private static Mat Minimap(Mat map, double[] pose)
    {
        var crop = Warp(map, pose, new Size(350, 350));
        // Radius 168 around the centre of the 350x350 crop.
        Cv2.Circle(crop, new Point(175, 175), 168, Scalar.All(255), 2);
        return crop;
    }

    [Fact]
    public void MinimapTrackerConfirmsThenFollowsAShift()
    {
        using var map = SyntheticMap(700);
        using var tracker = new MinimapTracker(map);
        // The pose puts map point (175, 175) at the crop origin; moved puts (187, 169) there,
        // shifting the view 12 px right and 6 px up on the map.
        double[] pose = [1, 0, -175, 0, 1, -175], moved = [1, 0, -187, 0, 1, -169];
        using var first = Minimap(map, pose);
        using var shifted = Minimap(map, moved);
        // The first frame only starts tracking; the same frame at a later time confirms it.
        Assert.Null(tracker.Process(first, 10).Pose);
        var confirmed = tracker.Process(first, 10.1).Pose;
        Assert.NotNull(confirmed);
        // A pose distance under 1.5 counts as a match.
        Assert.True(MinimapTracker.PoseDistance(pose, confirmed) < 1.5);
        var followed = tracker.Process(shifted, 10.2).Pose;
        Assert.NotNull(followed);
        Assert.True(MinimapTracker.PoseDistance(moved, followed) < 1.5);
        // A frame from the past starts over instead of following.
        Assert.Null(tracker.Process(shifted, 10.15).Pose);
    }

    [Fact]
    public void RegistrationLocatesTheLargeMapOnScreen()
    {
        using var map = SyntheticMap(1024);
        using var registration = new MapRegistration(map);
        // Scale 0.8 with offset (60, 30).
        double[] pose = [.8, 0, 60, 0, .8, 30];
        using var screen = Warp(map, pose, new Size(960, 880));
        var result = registration.Match(screen);
        Assert.True(result.FullMapEvidence, result.Reason);
        var at = MapRegistration.Transform(result.ReferenceToSource!, 500, 500);
        // Map point (500, 500) lands at 0.8 × 500 + 60 = 460 and 0.8 × 500 + 30 = 430 on screen.
        Assert.True(MapRegistration.Distance(at, new Point2f(460, 430)) < 2);
    }

    [Fact]
    public void EngineAlignsInTheBackgroundThenFollowsPanning()
    {
        using var map = SyntheticMap(1024);
        using var engine = new MapTrackingEngine(map);
        // Panning changes only the offset, to (45, 38).
        double[] pose = [.8, 0, 60, 0, .8, 30], panned = [.8, 0, 45, 0, .8, 38];
        using var screen = Warp(map, pose, new Size(960, 880));
        using var moved = Warp(map, panned, new Size(960, 880));
        var start = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The first frame has no transform yet.
        TrackedMap tracked = engine.Process(screen, start);
        Assert.Null(tracked.Transform);
        // Verification runs on the pool; frames keep arriving every 50 ms until it is adopted
        // (up to 10 s on a busy machine: a result over 3 s of frame time old is refused and retried).
        for (int n = 1; n < 100 && tracked.Transform is null; n++)
        {
            Thread.Sleep(100);
            tracked = engine.Process(screen, start.AddMilliseconds(50 * n));
        }
        Assert.NotNull(tracked.Transform);
        // Frame time continues 50 ms after the frame whose transform was adopted.
        var after = engine.Process(moved, tracked.CapturedAt.AddMilliseconds(50));
        Assert.NotNull(after.Transform);
        // With the panned offset, (500, 500) lands at 0.8 × 500 + 45 = 445 and 0.8 × 500 + 38 =
        // 438.
        Assert.True(MapRegistration.Distance(MapRegistration.Transform(after.Transform, 500, 500), new Point2f(445, 438)) < 2);
    }
}
