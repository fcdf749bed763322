/*
 * Immutable record of how one candidate was recognized: its bounds and origin, two ranked match
 * lists, frame and effective OCR lines, detected rarity, and both normalized and final decisions.
 */
using System.Collections.Immutable;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Record equality compares the ImmutableArray members by underlying array reference, not element
/// by element.
/// </summary>
internal sealed record CandidateRecognitionTrace(
    int CandidateIndex,
    DetectionBounds Bounds,
    InventoryCandidateOrigin Origin,
    ImmutableArray<ClassificationResult> TargetTopMatches,
    ImmutableArray<ClassificationResult> GeneralTopMatches,
    ImmutableArray<OcrTextLine> AssociatedFrameOcr,
    ImmutableArray<OcrTextLine> EffectiveOcr,
    bool UsedLocalizedOcr,
    int? DetectedRarity,
    ItemRecognitionCandidate NormalizedCandidate,
    ItemRecognitionCandidate FinalDecision,
    string CandidateId,
    string PhysicalItemId);
