namespace BrineVel.GameOptimization;

public interface IGameOptimizationService
{
    Task<IReadOnlyList<OptimizationItem>> ScanAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<OptimizationItem>> ScanSelectedAsync(IEnumerable<string> actionIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// The journal of applied actions that can still be restored.
    /// </summary>
    Task<IReadOnlyList<JournalEntry>> GetPendingAsync(CancellationToken cancellationToken = default);

    Task<OperationReport> ApplyAsync(IEnumerable<string> actionIds, IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores every pending journal entry.
    /// </summary>
    Task<OperationReport> RestoreAsync(IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<OperationReport> RestoreSelectedAsync(IEnumerable<string> actionIds, IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IBackgroundApplicationService
{
}

public interface IPowerPlanService
{
    Task<PowerPlanState> ReadAsync(CancellationToken cancellationToken = default);

    Task<OperationResult> ApplyAsync(string planId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores the plan that was active before the last apply.
    /// </summary>
    Task<OperationResult> RestoreAsync(CancellationToken cancellationToken = default);
}

public interface IGpuModelService
{
    Task<IReadOnlyList<GpuModel>> ReadAsync(CancellationToken cancellationToken = default);
}
