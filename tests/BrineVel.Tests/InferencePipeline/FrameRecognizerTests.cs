/*
 * Drives the full frame recognizer with a fixed detector and a stub classifier that counts the
 * tiles it is given. The first frame must produce one label per owned card. A second frame with
 * the same pixels but a new frame id must reuse the earlier classifications without calling the
 * classifier again.
 */
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;

namespace BrineVel.Tests.InferencePipeline;

public sealed class FrameRecognizerTests
{
    /// <summary>
    /// Returns the given name at 0.95 and a second catalogue name at 0.01 for every tile, and adds
    /// each batch size to Images.
    /// </summary>
    private sealed class FixedClassifier(string name) : IItemClassifier
    {
        public int Images { get; private set; }
        public IReadOnlyList<IReadOnlyList<ClassificationResult>> Classify(IReadOnlyList<BgraImage> images)
        {
            Images += images.Count;
            return images.Select(_ => (IReadOnlyList<ClassificationResult>)[new(name, 0.95f), new("红点瞄准镜", 0.01f)]).ToArray();
        }
        public void Dispose() { }
    }

    [Fact]
    public void RecognizerLabelsEveryOwnedItemAndReusesClassificationsOfAnUnchangedFrame()
    {
        var (pixels, width, height, detections) = PipelineImages.Inventory();
        var classifier = new FixedClassifier("弹力绷带");
        // With the general classifier only and an OCR budget of 0, the label source can only be
        // the classifier.
        var options = new FrameRecognitionOptions { UseGeneralClassifierOnly = true, LocalizedTitleOcrBudget = 0 };
        using var recognizer = new WindowsFrameRecognizer(new FixedDetector(detections), null, classifier, null,
            ItemDefinitionCatalog.Default.Items.Select(item => item.Name), options: options);
        var frame = PipelineImages.Frame(pixels, width, height);

        var result = recognizer.Recognize(frame);

        Assert.Equal(frame.FrameId, result.FrameId);
        Assert.Equal(6, result.Labels.Length);
        Assert.All(result.Labels, label =>
        {
            Assert.Equal("弹力绷带", label.Name);
            Assert.Equal("df-tid-4001", label.StableItemId);
            Assert.Equal(nameof(RecognitionCandidateSource.GeneralClassifier), label.Source);
            // Each 64 px card fills a single cell.
            Assert.Equal(1, label.OccupiedCells);
        });
        Assert.Equal(6, recognizer.LastStatistics.ClassifiedItems);
        Assert.Equal(6, recognizer.LastEvidence!.Candidates.Length);

        var again = recognizer.Recognize(PipelineImages.Frame(pixels, width, height));
        Assert.Equal(6, again.Labels.Length);
        // The classifier's running count is still 6 after two frames, so the second frame sent it
        // no tiles.
        Assert.Equal(6, classifier.Images);
        Assert.Equal(6, recognizer.LastStatistics.ReusedClassifications);
    }
}
