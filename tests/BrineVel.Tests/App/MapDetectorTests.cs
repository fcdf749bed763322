/*
 * Tests the screen detectors on synthetic 2560x1440 grayscale frames built from template images
 * embedded in the app assembly. The footer detector must find its template and ignore a blank
 * frame. The floor hint detector confirms a building and floor on a second sighting, keeps the
 * floor flagged as missing when the label vanishes, and gives nothing when two floor labels
 * appear. The page detector needs two frames with the map anchor before it reports the map page.
 */
using BrineVel.App;
using BrineVel.Core;
using OpenCvSharp;

namespace BrineVel.Tests.App;

public sealed class MapDetectorTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static Mat Template(string name)
    {
        // Templates are read from the embedded resources named BrineVel.<name>.png.
        using var stream = typeof(MapFooterDetector).Assembly.GetManifestResourceStream("BrineVel." + name + ".png")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Cv2.ImDecode(buffer.ToArray(), ImreadModes.Grayscale);
    }

    /// <summary>A dark 2560x1440 frame with the named templates pasted at their top-left corners.</summary>
    private static Mat Frame(params (string Name, int X, int Y)[] parts)
    {
        // A flat, dark background at level 20, so only the pasted templates carry features.
        var frame = new Mat(1440, 2560, MatType.CV_8UC1, new Scalar(20));
        foreach (var (name, x, y) in parts)
        {
            using var template = Template(name);
            // The rectangle is a view into frame, so copying into it writes the template into the
            // frame itself; it must fit inside 2560x1440.
            using var target = new Mat(frame, new Rect(x, y, template.Width, template.Height));
            template.CopyTo(target);
        }
        return frame;
    }

    private static CapturedFrame Captured(Mat gray, DateTimeOffset at)
    {
        using var bgra = new Mat();
        Cv2.CvtColor(gray, bgra, ColorConversionCodes.GRAY2BGRA);
        // BGRA has four bytes per pixel, so the stride is the width times 4 with no padding.
        var pixels = new byte[bgra.Width * bgra.Height * 4];
        // Copies the pixels into a managed array that outlives the converted Mat disposed at the
        // end of the method.
        System.Runtime.InteropServices.Marshal.Copy(bgra.Data, pixels, 0, pixels.Length);
        return new CapturedFrame(FrameId.New(), at, new TargetId("game"), bgra.Width, bgra.Height, bgra.Width * 4,
            CapturePixelFormat.Bgra8, pixels, new WindowRect(0, 0, bgra.Width, bgra.Height), 96, "monitor");
    }

    [Fact]
    public void FooterIsFoundOnAMapFrameAndNotOnABlankOne()
    {
        using var detector = new MapFooterDetector();
        using var map = Frame(("MapFooterHdReference", 1400, 1300));
        using var blank = Frame();
        Assert.True(detector.Detect(map));
        Assert.False(detector.Detect(blank));
    }

    [Fact]
    public void FloorHintIsConfirmedOnTheSecondFrame()
    {
        using var detector = new MapFloorHintDetector();
        using var frame = Frame(("Az3Reactor", 2380, 200), ("Az3Floor2", 2480, 500));
        // First sighting: floor 2 of the reactor, not yet confirmed.
        Assert.Equal(new MapFloorHint(MapBuildingHint.Reactor, 2, false), detector.Detect(frame, T0));
        // The same frame 250 ms later confirms it.
        Assert.Equal(new MapFloorHint(MapBuildingHint.Reactor, 2, true), detector.Detect(frame, T0.AddMilliseconds(250)));
        using var blank = Frame();
        // A label faded out for a moment keeps the confirmed floor, marked as missing.
        Assert.True(detector.Detect(blank, T0.AddMilliseconds(500))?.TemporarilyMissing);
    }

    [Fact]
    public void TwoFloorLabelsAtOnceGiveNoHint()
    {
        using var detector = new MapFloorHintDetector();
        using var frame = Frame(("Az3Reactor", 2380, 200), ("Az3Floor2", 2480, 500), ("PrisonFloor4", 2480, 700));
        // A second floor label conflicts with the first, so no floor is chosen.
        Assert.Null(detector.Detect(frame, T0));
    }

    [Fact]
    public void PageDetectorConfirmsTheMapOverTwoFramesAndNotOnABlankFrame()
    {
        using var detector = new GamePageDetector(detectInventory: false);
        using var map = Frame(("MapFooterHdReference", 1400, 1300));
        using var first = Captured(map, T0);
        using var second = Captured(map, T0.AddMilliseconds(150));
        var observed = detector.Detect(first);
        // The first frame matches the map anchor, but the page stays Unknown.
        Assert.True(observed is { Page: GamePage.Unknown, MapAnchorMatched: true });
        Assert.Equal(GamePage.Map, detector.Detect(second).Page);

        // A fresh detector, so the blank frame is judged without history from the map frames.
        using var fresh = new GamePageDetector(detectInventory: false);
        using var blank = Frame();
        using var empty = Captured(blank, T0);
        Assert.True(fresh.Detect(empty) is { Page: GamePage.Unknown, MapAnchorMatched: false });
    }
}
