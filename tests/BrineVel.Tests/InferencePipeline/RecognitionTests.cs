/*
 * Covers the parts around recognition: the page gate, the arbitration between classifier and OCR,
 * the OCR normaliser, the classification work budget, the change probe and the visual fingerprint.
 * The stubs make the header, inner recognizer and OCR engine deterministic. A fake clock drives
 * the timing rules without waiting.
 */
using BrineVel.Core;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Pipeline;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.InferencePipeline;

public sealed class RecognitionTests
{
    /// <summary>
    /// Setting Title to null makes Detect report no header, which simulates the title vanishing
    /// from the screen.
    /// </summary>
    private sealed class FixedHeader(string? title) : IInventoryPageHeaderDetector
    {
        public string? Title { get; set; } = title;
        public InventoryPageHeaderMatch Detect(CapturedFrame frame) =>
            Title is null ? null! : new InventoryPageHeaderMatch(Title, new DetectionBounds(10, 10, 110, 30), 0.95);
        public void Dispose() { }
    }

    /// <summary>
    /// Counts its calls and returns an empty label frame, so the gate test can see exactly when the
    /// inner recognizer ran.
    /// </summary>
    private sealed class CountingRecognizer : IFrameRecognizer
    {
        public int Runs { get; private set; }
        public FrameRecognitionStatistics LastStatistics => default;
        public LabelFrame Recognize(CapturedFrame frame)
        {
            Runs++;
            return LabelFrame.Empty(frame.FrameId, frame.Timestamp, frame.TargetId, new Viewport(0, 0, frame.Width, frame.Height));
        }
        public void Dispose() { }
    }

    private sealed class FixedOcr(params CtcDecodedText[] readings) : IRapidOcrEngine
    {
        public IReadOnlyList<OcrTextLine> Recognize(ReadOnlySpan<byte> bgra, int width, int height, int stride) => [];
        /// <summary>
        /// Region i gets reading i, and every region after the last reading reuses the last one, so
        /// a single reading answers all regions.
        /// </summary>
        public IReadOnlyList<CtcDecodedText> RecognizeTextRegions(IReadOnlyList<OcrImageBuffer> regions) =>
            regions.Select((_, index) => readings[Math.Min(index, readings.Length - 1)]).ToArray();
        public void Dispose() { }
    }

    [Fact]
    public void PageGateRunsTheInnerRecognizerOnlyOnceThePageIsConfirmed()
    {
        var time = new FakeTimeProvider();
        var header = new FixedHeader("本局收获");
        var inner = new CountingRecognizer();
        // The safe-box summary loads its embedded caption template when the gate is built.
        using var gate = new InventoryPageGatedRecognizer(inner, header, timeProvider: time, enableSafeBoxSummary: true);
        var frame = PipelineImages.Frame(PipelineImages.Blank(64, 48, 0), 64, 48);

        gate.Recognize(frame);
        // The first sighting only starts confirmation; the inner recognizer does not run yet.
        Assert.Equal(InventoryPageGateState.Confirming, gate.Status.State);
        Assert.Equal(0, inner.Runs);

        // After 300 ms of continuous sightings the page counts as confirmed, and this call is the
        // first to run the inner recognizer.
        time.Advance(TimeSpan.FromMilliseconds(300));
        gate.Recognize(frame);
        Assert.Equal(InventoryPageGateState.Recognizing, gate.Status.State);
        Assert.Equal(1, inner.Runs);
        Assert.True(gate.LastCallRanInner);

        // A lost title keeps the page through the grace period, without running the inner
        // recognizer, and drops it after that.
        header.Title = null;
        time.Advance(TimeSpan.FromMilliseconds(300));
        gate.Recognize(frame);
        Assert.Equal(InventoryPageGateState.HeaderTemporarilyMissing, gate.Status.State);
        // The title was first missing at 600 ms; 500 ms later the grace period is over and the
        // gate falls back to Waiting.
        time.Advance(TimeSpan.FromMilliseconds(500));
        gate.Recognize(frame);
        Assert.Equal(InventoryPageGateState.Waiting, gate.Status.State);
        Assert.Equal(1, inner.Runs);
    }

    public static TheoryData<string, float, string, RecognitionCandidateSource> Arbitration => new()
    {
        // Confident OCR text naming a catalogue item overrules the classifier.
        { "红点瞄准镜", 0.95f, "红点瞄准镜", RecognitionCandidateSource.OcrExact },
        // OCR under 0.9 is ignored, so the confident general classifier decides.
        { "红点瞄准镜", 0.5f, "弹力绷带", RecognitionCandidateSource.GeneralClassifier },
        // Text that names no approved item leaves the classifier's answer.
        { "无关文字", 0.99f, "弹力绷带", RecognitionCandidateSource.GeneralClassifier },
    };

    [Theory]
    [MemberData(nameof(Arbitration))]
    public void ArbitratorChoosesBetweenClassifierAndOcr(string text, float confidence, string expected, RecognitionCandidateSource source)
    {
        var arbitrator = new ItemRecognitionArbitrator(ItemDefinitionCatalog.Default.Items.Select(item => item.Name), new FrameRecognitionOptions());

        // The OCR lines come first, an empty second list follows, and the classifier ranking is
        // last, topped by one name at 0.95.
        var decision = arbitrator.Decide([new OcrTextLine(text, confidence, [])], [], [new ClassificationResult("弹力绷带", 0.95f), new ClassificationResult("红点瞄准镜", 0.02f)]);

        Assert.Equal(expected, decision.Candidate?.Name);
        Assert.Equal(source, decision.Candidate?.Source);
    }

    [Fact]
    public void ArbitratorRefusesAWeaponSlotClassifiedAsAnotherKind()
    {
        var arbitrator = new ItemRecognitionArbitrator(ItemDefinitionCatalog.Default.Items.Select(item => item.Name), new FrameRecognitionOptions());

        // A confident classifier name is still refused when its category does not fit a weapon
        // slot, and the reason names that conflict.
        var decision = arbitrator.Decide([], [], [new ClassificationResult("弹力绷带", 0.95f)], region: InventoryRegionKind.Weapon);

        Assert.Null(decision.Candidate);
        Assert.Equal("classifier_geometry_or_category_conflict", decision.Reason);
    }

    [Fact]
    public void OcrNormalizerNamesCatalogueItemsAndReadsStackQuantities()
    {
        var normalizer = new MacV77OcrNormalizer();
        var tile = new BgraImage(PipelineImages.Blank(64, 64, 60), 64, 64, 256);

        // The 0.97 line names the ammunition; the unreadable 0.4 line beside it does not prevent
        // the match.
        var ammo = normalizer.Normalize(tile, [new OcrTextLine("7.62x39mm PS", 0.97f, []), new OcrTextLine("模糊", 0.4f, [])]);
        Assert.Equal("7.62x39mm PS", ammo?.Name);
        Assert.Equal(RecognitionCandidateSource.OcrAmmo, ammo?.Source);
        Assert.Equal(0.97f, ammo!.Confidence);
        // The same text at 0.8 is under the accepted OCR confidence, so no candidate is produced.
        Assert.Null(normalizer.Normalize(tile, [new OcrTextLine("7.62x39mm PS", 0.8f, [])]));

        Assert.Equal([12], normalizer.RecognizeStackQuantitiesBatch(new FixedOcr(new CtcDecodedText("12", 0.99f)), [tile]));
        // 75 is above the stack limit of 60, so no quantity is read from any of the readings.
        Assert.Equal([null], normalizer.RecognizeStackQuantitiesBatch(new FixedOcr(new CtcDecodedText("75", 0.99f)), [tile]));
    }

    [Fact]
    public void WorkBudgetTakesOneBatchUntilMeasuredThenWholeBatchesThatFit()
    {
        var budget = new ClassificationWorkBudget();
        // With no measurement yet, one batch of 8 is granted out of the 40 asked for.
        Assert.Equal(8, budget.TakeCount(40, 8));
        budget.Record(8, TimeSpan.FromMilliseconds(40));
        // Measuring 8 items in 40 ms gives 5 ms per item, and from that two whole batches of 8
        // fit.
        Assert.Equal(16, budget.TakeCount(40, 8));
        // With only 10 asked for, all 10 are granted, which is fewer than the 16 that fit.
        Assert.Equal(10, budget.TakeCount(10, 8));
        // A new batch size forgets the measured cost.
        Assert.Equal(4, budget.TakeCount(40, 4));
    }

    [Fact]
    public void ChangeProbeReportsTheFirstFrameAndVisibleChangesOnly()
    {
        var probe = new CaptureChangeProbe();
        var pixels = PipelineImages.Blank(64, 36, 100);
        // The first frame always counts as changed because there is nothing earlier to compare it
        // with.
        Assert.True(probe.HasChanged(PipelineImages.Frame(pixels, 64, 36)));
        Assert.False(probe.HasChanged(PipelineImages.Frame(pixels, 64, 36)));
        pixels[0] = 105;
        // A single channel moving from 100 to 105 is below the visible-change threshold.
        Assert.False(probe.HasChanged(PipelineImages.Frame(pixels, 64, 36)));
        pixels[0] = 140;
        // A jump to 140 in the same byte is large enough to report.
        Assert.True(probe.HasChanged(PipelineImages.Frame(pixels, 64, 36)));
    }

    [Fact]
    public void FingerprintMatchesTheSameStructureUnderBrightnessChangeButNotAnotherPicture()
    {
        var first = PipelineImages.Blank(64, 64, 40);
        PipelineImages.Fill(first, 64, 0, 0, 32, 64, 200);
        // Every byte, alpha included, is raised by 20 and capped at 255, so the light and dark
        // halves keep their layout.
        var brighter = first.Select(value => (byte)Math.Min(255, value + 20)).ToArray();
        var other = PipelineImages.Blank(64, 64, 40);
        // The other picture has the same two greys split top and bottom instead of left and right,
        // so its structure differs.
        PipelineImages.Fill(other, 64, 0, 0, 64, 32, 200);

        ulong Hash(byte[] pixels) => VisualContentFingerprint.Compute(new BgraImage(pixels, 64, 64, 256));

        Assert.True(VisualContentFingerprint.AreSimilar(Hash(first), Hash(brighter)));
        Assert.False(VisualContentFingerprint.AreSimilar(Hash(first), Hash(other)));
    }
}
