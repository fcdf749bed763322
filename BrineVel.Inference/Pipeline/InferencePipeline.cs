using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;
using BrineVel.Inference.Preprocessing;
using BrineVel.Recognition;

namespace BrineVel.Inference.Pipeline;

public sealed record ItemRecognitionCandidate(
    string Name,
    float Confidence,
    RecognitionCandidateSource Source);

public sealed record ItemRecognitionDecision(
    ItemRecognitionCandidate Candidate,
    string Reason);

public interface IItemOcrNormalizer
{
    /// <summary>
    /// Turns the OCR lines read from one item tile into a single named candidate.
    /// </summary>
    ItemRecognitionCandidate Normalize(
        BgraImage image,
        IReadOnlyList<OcrTextLine> lines);

    /// <summary>
    /// Decides from both classifier outputs and the frame's OCR lines whether a tile needs its own
    /// localized title OCR.
    /// </summary>
    bool NeedsLocalizedOcr(
        IReadOnlyList<ClassificationResult> target,
        IReadOnlyList<ClassificationResult> general,
        IReadOnlyList<OcrTextLine> associatedFrameLines);

    /// <summary>
    /// Default classes no name as ammunition, so ammunition policy stays inactive unless an
    /// implementation overrides this.
    /// </summary>
    bool IsAmmoCandidate(string name)
        => false;

    /// <summary>
    /// Returns a non-empty key when a tile's existing OCR supports an ordinary
    /// ammunition-box hypothesis without inferring the weapon family or rounds
    /// per box. The key is a diagnostic/grouping identifier only.
    /// </summary>
    string? GetAmmoCaliberKey(IReadOnlyList<OcrTextLine> lines)
        => null;

    /// <summary>
    /// Recognizes ordinary and explicit ammunition variants; unambiguous quantity-only text is excluded.
    /// </summary>
    bool HasUnsupportedExplicitAmmoVariant(IReadOnlyList<OcrTextLine> lines)
        => false;

    /// <summary>
    /// Default passes the image's own stride, so padded rows are read correctly.
    /// </summary>
    IReadOnlyList<OcrTextLine> RecognizeLocalized(
        IRapidOcrEngine ocr,
        BgraImage image)
        => ocr.Recognize(image.Span, image.Width, image.Height, image.Stride);

    /// <summary>
    /// Recognizes already-localized title crops in one engine call. Overrides may
    /// add only exact regions generated deterministically from each crop and must
    /// merge the exact source result with those control results. They must not
    /// alter the mathematical resize/grayscale/threshold preprocessing or infer
    /// text, item identity, quantities, values, or recommendations from pixels.
    /// </summary>
    IReadOnlyList<IReadOnlyList<OcrTextLine>> RecognizeLocalizedBatch(
        IRapidOcrEngine ocr,
        IReadOnlyList<BgraImage> images)
    {
        // Default issues one engine call per image rather than one batched call; the result keeps
        // the input order and count, which callers pair back to images by index.
        return images
            .Select(image => RecognizeLocalized(ocr, image))
            .ToArray();
    }

    /// <summary>
    /// Reserved for an explicit stack-count ROI. The ordinary item OCR contract
    /// must never issue that separate recognition.
    /// </summary>
    IReadOnlyList<int?> RecognizeStackQuantitiesBatch(
        IRapidOcrEngine ocr,
        IReadOnlyList<BgraImage> images)
    {
        // Default yields one null per input image, so callers can index results by image position
        // without a separate recognition call.
        return images.Select(_ => (int?)null).ToArray();
    }

    /// <summary>
    /// Default falls back to plain localized recognition with no separate detection pass.
    /// </summary>
    IReadOnlyList<OcrTextLine> RecognizeLocalizedWithDetection(
        IRapidOcrEngine ocr,
        BgraImage image)
        => RecognizeLocalized(ocr, image);

    /// <summary>
    /// Returns true only when <see cref="RecognizeLocalizedWithDetection(IRapidOcrEngine, BgraImage, IReadOnlyList{OcrTextLine})"/>
    /// may be called with result batches produced by
    /// <see cref="RecognizeLocalizedBatch"/> for exactly the same ordered image
    /// batch. The default is false to preserve existing implementations that do
    /// not audit detector preprocessing.
    /// </summary>
    bool CanReuseLocalizedBatchForDetection(IReadOnlyList<BgraImage> images)
        => false;

    IReadOnlyList<OcrTextLine> RecognizeLocalizedWithDetection(
        IRapidOcrEngine ocr,
        BgraImage image,
        IReadOnlyList<OcrTextLine> existingLocalizedLines)
    {
        // Default ignores the supplied lines and recognizes again, which is why reuse stays opt-in
        // through CanReuseLocalizedBatchForDetection.
        return RecognizeLocalizedWithDetection(ocr, image);
    }
}

public sealed record FrameRecognitionOptions
{
    public bool UseOpenCvCardDetector { get; init; }
    public OpenCvRecoveryMode OpenCvRecoveryMode { get; init; }
    /// <summary>
    /// Validation requires a positive value.
    /// </summary>
    public int DetectorRequestedSize { get; init; } = 960;
    public float DetectorConfidenceThreshold { get; init; } = 0.05f;
    public float TargetClassifierThreshold { get; init; } = 0.7f;
    /// <summary>
    /// Cross-classifier consensus uses a lower target floor than the general floor below it.
    /// </summary>
    public float CrossClassifierConsensusTargetMinimum { get; init; } = 0.20f;
    public float CrossClassifierConsensusGeneralMinimum { get; init; } = 0.40f;
    public float GeneralClassifierThreshold { get; init; } = 0.80f;
    public float GeneralClassifierMinimumConfidence { get; init; } = 0.78f;
    public float GeneralClassifierStrongMarginMinimumConfidence { get; init; } = 0.75f;
    public float GeneralClassifierStrongMarginTargetSupportMinimum { get; init; } = 0.05f;
    public float GeneralClassifierMinimumMargin { get; init; } = 0.45f;
    public float GeneralClassifierStrongMarginMinimumMargin { get; init; } = 0.60f;
    /// <summary>
    /// Zero is valid and disables localized title OCR; general-classifier-only mode requires zero.
    /// </summary>
    public int LocalizedTitleOcrBudget { get; init; } = 12;

    /// <summary>
    /// Runs one experimental general classifier for every detected tile and
    /// suppresses every target-classifier, cross-classifier, localized-title-OCR,
    /// OCR-catalog, and ammunition-policy branch. This is intentionally a
    /// general pipeline configuration, not a suite-specific post-filter; normal
    /// per-item confidence and duplicate policies remain in effect.
    /// </summary>
    public bool UseGeneralClassifierOnly { get; init; }
    /// <summary>
    /// Validation bounds this to 1 through 192.
    /// </summary>
    public int MaximumNewClassificationsPerFrame { get; init; } = 192;

    /// <summary>
    /// Reuses the attached deterministic geometry only when every consumed
    /// mathematical signal matches exactly. This is disabled by default so the
    /// batch method remains a pure geometry-identical composition.
    /// </summary>
    public bool ReuseUnchangedFrameGeometry { get; init; }

    /// <summary>
    /// Opt-in throughput policy. It may reduce the new-template budget only in
    /// an unusually dense frame; every detected region is still classified,
    /// named, and presented. Stable tile identifiers remain geometry derived.
    /// </summary>
    public bool AdaptiveClassificationBudget { get; init; }
    /// <summary>
    /// Must be true whenever stack-count recognition is enabled in general-classifier-only mode.
    /// </summary>
    public bool TreatAmmunitionIdentityAsOrdinaryItem { get; init; }

    /// <summary>
    /// Enables the user's explicit stack-count recognition contract. Accepted
    /// positive quantities are returned as numeric evidence independently from
    /// qualified name, family, or rarity identity.
    /// </summary>
    public bool EnableStackQuantityRecognition { get; init; }
    /// <summary>
    /// Validation bounds this to 0 through 192.
    /// </summary>
    public int StackQuantityOcrBudget { get; init; } = 12;
    /// <summary>
    /// Must be true whenever stack-count recognition is enabled in general-classifier-only mode.
    /// </summary>
    public bool IndependentQuantityEvidence { get; init; }

    internal void Validate()
    {
        // General-classifier-only mode rejects any title OCR budget, and stack-count OCR is
        // allowed in that mode only when quantity evidence is independent and ammunition identity
        // is treated as an ordinary item.
        if (UseGeneralClassifierOnly &&
            (LocalizedTitleOcrBudget != 0 ||
             (EnableStackQuantityRecognition &&
              (!IndependentQuantityEvidence || !TreatAmmunitionIdentityAsOrdinaryItem))))
        {
            throw new ArgumentException(
                "通用单模型身份识别不能启用标题 OCR；数量 OCR 必须独立于身份识别。",
                nameof(FrameRecognitionOptions));
        }
        // Every threshold and minimum is a probability in [0, 1]; budgets are counts.
        // MaximumNewClassificationsPerFrame must be 1 to 192, so zero cannot disable
        // classification, while StackQuantityOcrBudget may be 0 up to the same 192 ceiling.
        if (!Enum.IsDefined(OpenCvRecoveryMode) ||
            DetectorRequestedSize <= 0 ||
            DetectorConfidenceThreshold is < 0 or > 1 ||
            TargetClassifierThreshold is < 0 or > 1 ||
            CrossClassifierConsensusTargetMinimum is < 0 or > 1 ||
            CrossClassifierConsensusGeneralMinimum is < 0 or > 1 ||
            GeneralClassifierThreshold is < 0 or > 1 ||
            GeneralClassifierMinimumConfidence is < 0 or > 1 ||
            GeneralClassifierStrongMarginMinimumConfidence is < 0 or > 1 ||
            GeneralClassifierStrongMarginTargetSupportMinimum is < 0 or > 1 ||
            GeneralClassifierMinimumMargin is < 0 or > 1 ||
            GeneralClassifierStrongMarginMinimumMargin is < 0 or > 1 ||
            LocalizedTitleOcrBudget < 0 ||
            StackQuantityOcrBudget is < 0 or > 192 ||
            MaximumNewClassificationsPerFrame is < 1 or > 192)
        {
            // Reports the whole options record rather than the first field out of range.
            throw new ArgumentOutOfRangeException(nameof(FrameRecognitionOptions));
        }
    }
}
