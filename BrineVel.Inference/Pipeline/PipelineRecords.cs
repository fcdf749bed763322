using BrineVel.Inference.Runtime;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// BGRA8 pixels with their own stride; crops own their buffer.
/// </summary>
public sealed record BgraImage(byte[] Pixels, int Width, int Height, int Stride)
{
    public ReadOnlySpan<byte> Span => Pixels;
}

/// <summary>
/// How a candidate relates to another one; Share is the overlap over the smaller box (1 for
/// adjacency).
/// </summary>
public sealed record CandidateSpatialRelation(string OtherCandidateId, InventoryCandidateRelationKind Kind, float Share);

/// <summary>
/// Stage counts and timings of one recognized frame; default means no recognition ran.
/// </summary>
public readonly record struct FrameRecognitionStatistics(
    int UiDetections,
    int PlayerItemCandidates,
    int Labels,
    int UncertainLabels,
    TimeSpan Detection,
    TimeSpan Classification,
    TimeSpan Ocr,
    TimeSpan Total)
{
    public int ClassifiedItems { get; init; }
    public int ReusedClassifications { get; init; }
    public int PendingClassificationItems { get; init; }
    public int RelocatedClassifications { get; init; }
    public int RelocatedOcrItems { get; init; }
    public int PendingOcrItems { get; init; }
    public bool ReusedFrameGeometry { get; init; }
    public int ReusedItemCrops { get; init; }
    public int ClassificationBatchLimit { get; init; }
}

/// <summary>
/// The provider asked for, the one every session actually runs on, and the first fallback reason.
/// </summary>
public sealed record RecognitionInferenceStatus(InferenceProvider Requested, InferenceProvider Active, string? FallbackReason);

/// <summary>
/// Colour, edge and hash similarities of two icons, each in 0..1, and their weighted total.
/// </summary>
public sealed record IconMatcherComponentScore(float Color, float Edge, float Hash, float Total);
