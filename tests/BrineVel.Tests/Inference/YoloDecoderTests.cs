/*
 * Tests the YOLO decoder, which turns a flat detector output into named frame-space boxes. It
 * drops anchors under the confidence threshold, suppresses overlaps only within a class, and maps
 * boxes back through the letterbox transform. It also checks that an output whose feature count
 * disagrees with the class list is refused.
 */
using System.Collections.Immutable;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;

namespace BrineVel.Tests.Inference;

public sealed class YoloDecoderTests
{
    [Fact]
    public void DecodesLetterboxedOutputBackToFramePixelsWithPerClassSuppression()
    {
        // A 1280×720 frame letterboxed to width 640 becomes 640×384 with 12 grey rows on top.
        var letterboxed = BgraTensorPreprocessor.Letterbox(new byte[1280 * 720 * 4], 1280, 720, 1280 * 4, 640);
        Assert.Equal([1, 3, 384, 640], letterboxed.Tensor.Dimensions);
        // Element 0 lies in the top padding of the first channel, so it holds the grey fill 114
        // scaled into 0..1.
        Assert.Equal(114 / 255f, letterboxed.Tensor.Data[0], 5);

        // Anchors: 0 and 1 overlap in class 0 (IoU > 0.7), 2 is the same box in class 1, 3 is
        // below the confidence threshold.
        float[][] rows =
        [
            [100, 102, 100, 300],
            [62, 62, 62, 200],
            [40, 40, 40, 20],
            [20, 20, 20, 10],
            [0.9f, 0.8f, 0.1f, 0.2f],
            [0.1f, 0.1f, 0.6f, 0.1f],
        ];
        ImmutableArray<ModelClass> classes = [new(0, "item_box"), new(1, "player_panel")];

        // Shape [1, 6, 4] is one batch, 6 features (4 box values plus one score per class) and 4
        // anchors; each row above is one feature across all anchors, so flattening row by row
        // gives that layout.
        var detections = YoloDecoder.DecodeAndSuppress(rows.SelectMany(row => row).ToArray(), [1, 6, 4], classes, letterboxed.Transform, MacV77YoloContract.ConfidenceThreshold);

        // Anchor 1 scores 0.8 in class 0 but overlaps anchor 0 (IoU 760 / 840 ≈ 0.9), so it is
        // suppressed; anchor 2 survives because suppression runs per class.
        Assert.Equal(["item_box", "player_panel"], detections.Select(item => item.Name));
        Assert.Equal(0.9f, detections[0].Confidence);
        // (80..120, 52..72) in the input is (160..240, 80..120) in the frame.
        Assert.Equal(new DetectionBounds(160, 80, 240, 120), detections[0].Bounds);
        Assert.Equal(detections[0].Bounds, detections[1].Bounds);
    }

    [Fact]
    public void RefusesOutputWhoseFeatureCountDoesNotMatchTheClasses()
    {
        var transform = new LetterboxTransform(1, 0, 0, 640, 640);

        // Two classes need 4 + 2 = 6 features, so a tensor declaring 5 features is refused.
        Assert.Throws<ModelPackageException>(() => YoloDecoder.DecodeAndSuppress(new float[5 * 2], [1, 5, 2], [new(0, "a"), new(1, "b")], transform, 0.25f));
    }
}
