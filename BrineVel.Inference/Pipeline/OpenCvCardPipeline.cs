using BrineVel.Inference.Postprocessing;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// A detected card-like region.
/// </summary>
/// <param name="Bounds">The axis-aligned bounding rectangle in original-image coordinates.</param>
/// <param name="Score">The detection's confidence.</param>
/// <param name="Source">The proposer that produced it.</param>
/// <param name="BoundarySupport">Per-side edge evidence.</param>
/// <param name="GridFit">The grid fit confidence.</param>
/// <param name="Neighbors">The number of grid neighbors.</param>
public sealed record OpenCvCard(
    DetectionBounds Bounds,
    double Score,
    string Source,
    double[] BoundarySupport,
    double GridFit,
    int Neighbors)
{
    /// <summary>
    /// The card as an item box for the recognizer; the class index is negative because no model
    /// emitted it.
    /// </summary>
    public YoloDetection Detection => new(-1, "item_box", (float)Score, Bounds);
}

/// <summary>
/// Per-frame stats on the proposal, filtering and dedup stages.
/// </summary>
/// <param name="Algorithm">The algorithm variant name.</param>
/// <param name="ImageWidth">The source frame width in pixels.</param>
/// <param name="ImageHeight">The source frame height in pixels.</param>
/// <param name="ProcessingScale">The scale factor at which the frame was processed.</param>
/// <param name="EdgeCandidates">The number of candidates produced by the edge proposer.</param>
/// <param name="ColorCandidates">The number of candidates produced by the color/saturation proposer.</param>
/// <param name="RawAfterDedup">The number of raw candidates remaining after deduplication.</param>
/// <param name="CellPixels">The estimated grid cell size in pixels, or null if unavailable.</param>
/// <param name="CellEvidenceCount">The number of grid cell evidence entries.</param>
/// <param name="GridCandidates">The number of grid candidates.</param>
/// <param name="ElapsedMs">The wall-clock time for the end-to-end process.</param>
public sealed record OpenCvCardDiagnostics(
    string Algorithm,
    int ImageWidth,
    int ImageHeight,
    double ProcessingScale,
    int EdgeCandidates,
    int ColorCandidates,
    int RawAfterDedup,
    double? CellPixels,
    int CellEvidenceCount,
    int GridCandidates,
    double ElapsedMs);

/// <summary>
/// Result of OpenCV-assisted card detection.
/// </summary>
/// <param name="Cards">The detected cards.</param>
/// <param name="Diagnostics">Proposal and dedup statistics.</param>
public sealed record OpenCvCardResult(
    IReadOnlyList<OpenCvCard> Cards,
    OpenCvCardDiagnostics Diagnostics);
