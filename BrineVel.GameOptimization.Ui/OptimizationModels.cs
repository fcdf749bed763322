namespace BrineVel.GameOptimization;

public enum OperationStatus
{
    Applied,
    AlreadyConfigured,
    Skipped,
    Failed,
    Restored,
    Drifted,
    Unsafe
}

public sealed record OptimizationDefinition(string Id, string Name);

/// <summary>
/// What a scan found for one item. NeedsGameDetection asks the caller to read again later, because
/// the game has not been found yet.
/// </summary>
public sealed record OptimizationInspection(
    bool IsApplicable,
    bool CanApply,
    string Message,
    string CurrentSummary,
    bool NeedsGameDetection = false);

public sealed record OptimizationItem(OptimizationDefinition Definition, OptimizationInspection Inspection, bool IsOptimized);

public sealed record OperationResult(
    string ActionId,
    string Name,
    OperationStatus Status,
    string Message,
    bool RequiresRestart,
    bool RequiresGameRestart);

public sealed record OperationReport(IReadOnlyList<OperationResult> Results);

/// <summary>
/// A null Status marks an item that is starting; Completed counts the items finished so far.
/// </summary>
public sealed record OptimizationProgress(string Name, OperationStatus? Status, string Message, int Completed, int Total);

/// <summary>
/// An applied action whose original setting is saved for restore.
/// </summary>
public sealed record JournalEntry(string ActionId);

public sealed record PowerPlanOption(string Id, string Name);

public sealed record PowerPlanState(
    string CurrentId,
    string CurrentName,
    string Message,
    IReadOnlyList<PowerPlanOption> Options,
    bool CanRestore);

public sealed record GpuModel(string Name, string DriverVersion);
