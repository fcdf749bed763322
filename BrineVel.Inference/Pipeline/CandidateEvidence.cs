/*
 * Immutable records that carry evidence for one inventory candidate: its grid placement and
 * spatial relations when it is generated, then its classifier scores, OCR association, decisions
 * and rejection reason once recognition has run.
 */
using System.Collections.Immutable;
using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;
public sealed record CandidateGenerationEvidence(string CandidateId, string PhysicalItemId, DetectionBounds Bounds, InventoryCandidateOrigin Origin, int GridColumn, int GridRow, int ColumnSpan, int RowSpan, ImmutableArray<CandidateSpatialRelation> Relations)
{
    /// <summary>
    /// True when the candidate covers more than one grid cell in either direction, so a 2x1 span
    /// counts and a 1x1 span does not.
    /// </summary>
    public bool IsMultiCell => ColumnSpan > 1 || RowSpan > 1;
}
public sealed record CandidateClassifierEvidence(string TopName, float TopConfidence, float RunnerUpConfidence, float Margin);
/// <summary>
/// CandidateId and PhysicalItemId default to empty strings, so callers may leave them out.
/// </summary>
public sealed record CandidateRecognitionEvidence(int CandidateIndex, DetectionBounds Bounds, InventoryCandidateOrigin Origin, CandidateClassifierEvidence Target, CandidateClassifierEvidence General, bool HasAssociatedOcr, float HighestAssociatedOcrConfidence, ItemRecognitionCandidate NormalizedCandidate, ItemRecognitionCandidate FinalDecision, CandidateRejectionReason RejectionReason, string CandidateId = "", string PhysicalItemId = "")
{
    /// <summary>
    /// These init-only properties are not constructor parameters; they are set with an object
    /// initializer and stay null or false when it omits them.
    /// </summary>
    public string DecisionReason { get; init; }
    public string RegionId { get; init; }
    public bool ClassificationReused { get; init; }
    public bool HasCompletedLocalizedOcr { get; init; }
    /// <summary>
    /// Nullable, so an unset quantity stays distinct from zero.
    /// </summary>
    public int? StackQuantity { get; init; }
}
