/*
 * Immutable per-frame record that bundles candidate and generation evidence with optional
 * detector, OCR, ownership and catalog diagnostics, set through init properties. Empty(frameId)
 * yields a record with no candidates or generation entries and every optional property at its
 * default.
 */
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.Inference.Ocr;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;

namespace BrineVel.Inference.Pipeline;

public sealed record FrameRecognitionEvidence(
    FrameId FrameId,
    ImmutableArray<CandidateRecognitionEvidence> Candidates,
    ImmutableArray<CandidateGenerationEvidence> Generation)
{
    /// <summary>
    /// The empty default, rather than default(ImmutableArray), lets callers read Length or
    /// enumerate without first checking IsDefault.
    /// </summary>
    public ImmutableArray<YoloDetection> UiDetections { get; init; } = ImmutableArray<YoloDetection>.Empty;
    public string CardDetectorAlgorithm { get; init; } = "yolo-ui";
    public OpenCvCardDiagnostics? OpenCvDiagnostics { get; init; }
    public OpenCvRecoveryDiagnostics? OpenCvRecoveryDiagnostics { get; init; }
    public string SceneId { get; init; } = "unknown";
    public ImmutableArray<OwnershipRejection> OwnershipRejections { get; init; } = ImmutableArray<OwnershipRejection>.Empty;
    public ImmutableArray<ItemProposal> OwnershipProposals { get; init; } = ImmutableArray<ItemProposal>.Empty;
    public string? OcrDiagnostic { get; init; }
    public string? SemanticCatalogVersion { get; init; }

    /// <summary>
    /// A with-expression can set init properties on this empty base.
    /// </summary>
    public static FrameRecognitionEvidence Empty(FrameId frameId) => new(
        frameId,
        ImmutableArray<CandidateRecognitionEvidence>.Empty,
        ImmutableArray<CandidateGenerationEvidence>.Empty);
}
