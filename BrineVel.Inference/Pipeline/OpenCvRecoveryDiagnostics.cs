/*
 * Holds the counters, timing and candidate cards from one OpenCV recovery run, including the
 * separate compact and small-cell passes, as an immutable record.
 */
namespace BrineVel.Inference.Pipeline;

public sealed record OpenCvRecoveryDiagnostics(
    OpenCvRecoveryMode Mode,
    IReadOnlyList<OpenCvCard> Candidates,
    int LineCount,
    int CornerCount,
    int Examined,
    int Conflicts,
    bool BudgetExhausted,
    double ElapsedMs)
{
    /// <summary>
    /// Defaults to "completed", and ReplacedIndices defaults to an empty list, so initializers only
    /// set what differs.
    /// </summary>
    public string Status { get; init; } = "completed";
    public int PairAttempts { get; init; }
    public int ContentRejected { get; init; }
    public int BoundaryRejected { get; init; }
    public int ConnectivityRejected { get; init; }
    public int CompactPairAttempts { get; init; }
    public int CompactExamined { get; init; }
    public int CompactProposalsAdded { get; init; }
    public bool CompactBudgetExhausted { get; init; }
    public int SmallCellPairAttempts { get; init; }
    public int SmallCellExamined { get; init; }
    public int SmallCellProposalsAdded { get; init; }
    public bool SmallCellBudgetExhausted { get; init; }
    public IReadOnlyList<int> ReplacedIndices { get; init; } = [];
}
