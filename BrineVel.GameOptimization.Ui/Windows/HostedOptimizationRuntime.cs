/*
 * Connects the optimization and power-plan interfaces to one GameOptimizerStandIn whose journal
 * file is under local application data, so both services read and write the same journal. Scans
 * compare each setting's current value with its optimized value. Apply and restore run on the
 * thread pool one item at a time through RunAsync, which reports progress and turns each item's
 * failure into a result. Power-plan state is kept in the same journal under PowerPlanId; the
 * optimization service filters it out, so a full restore leaves the plan to the power service.
 */
using BrineVel.GameOptimizer;

namespace BrineVel.GameOptimization.Windows;

/// <summary>
/// The services of the optimization helper. The helper program (helperPath) is not shipped and is
/// not started: its calls go to GameOptimizerStandIn (stubs/), which only keeps a journal and
/// changes nothing on the system. The journal lives under the user's local application data.
/// </summary>
public sealed class HostedOptimizationRuntime : IDisposable
{
    public HostedOptimizationRuntime(string helperPath)
    {
        var helper = new GameOptimizerStandIn(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel", "GameOptimizer", "journal.json"));
        System = new HostedOptimizationService(helper);
        Power = new HostedPowerPlanService(helper);
    }

    public IGameOptimizationService System { get; }
    public IPowerPlanService Power { get; }
    public IGpuModelService Gpu { get; } = new WindowsGpuModelService();

    /// <summary>
    /// The stand-in holds no process or handle, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}

internal sealed class HostedOptimizationService(GameOptimizerStandIn helper) : IGameOptimizationService
{
    public Task<IReadOnlyList<OptimizationItem>> ScanAsync(CancellationToken cancellationToken = default) =>
        ScanSelectedAsync(GameOptimizerStandIn.Settings.Select(setting => setting.Id), cancellationToken);

    /// <summary>
    /// The result follows the order of Settings, not the order of actionIds. The cancellation token
    /// only prevents Task.Run from starting the work.
    /// </summary>
    public Task<IReadOnlyList<OptimizationItem>> ScanSelectedAsync(IEnumerable<string> actionIds, CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<OptimizationItem>>(() =>
        {
            // Unknown ids are left out of the scan.
            var ids = actionIds.ToHashSet(StringComparer.Ordinal);
            return GameOptimizerStandIn.Settings.Where(setting => ids.Contains(setting.Id)).Select(setting =>
            {
                var current = helper.Current(setting.Id, setting.SystemValue);
                // IsOptimized is true only when the current value exactly matches the optimized
                // value as a string.
                return new OptimizationItem(new(setting.Id, setting.Name),
                    new(true, true, GameOptimizerStandIn.Notice, "当前：" + current), current == setting.OptimizedValue);
            }).ToArray();
        }, cancellationToken);

    /// <summary>
    /// Power-plan entries are left out, so the pending list and RestoreAsync cover only the
    /// optimization items.
    /// </summary>
    public Task<IReadOnlyList<JournalEntry>> GetPendingAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<JournalEntry>>(() => helper.Journal()
            .Where(entry => entry.Id != GameOptimizerStandIn.PowerPlanId)
            .Select(entry => new JournalEntry(entry.Id)).ToArray(), cancellationToken);

    /// <summary>
    /// A true return from Apply is reported as Applied and carries the setting's game-restart flag.
    /// A false return is reported as AlreadyConfigured with no restart flags.
    /// </summary>
    public Task<OperationReport> ApplyAsync(IEnumerable<string> actionIds, IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default) =>
        RunAsync(actionIds, progress, setting => helper.Apply(setting.Id, setting.SystemValue, setting.OptimizedValue)
            ? new(setting.Id, setting.Name, OperationStatus.Applied, $"{setting.Name}：已记录为“{setting.OptimizedValue}”。{GameOptimizerStandIn.Notice}", false, setting.RequiresGameRestart)
            : new(setting.Id, setting.Name, OperationStatus.AlreadyConfigured, $"{setting.Name}：已是“{setting.OptimizedValue}”。", false, false), cancellationToken);

    /// <summary>
    /// Reads the pending journal first and then restores those ids; when nothing is pending, the
    /// report is empty.
    /// </summary>
    public async Task<OperationReport> RestoreAsync(IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default) =>
        await RestoreSelectedAsync((await GetPendingAsync(cancellationToken)).Select(entry => entry.ActionId), progress, cancellationToken);

    /// <summary>
    /// A null from Restore is reported as Skipped with a no-record message; otherwise the message
    /// names the entry's Original value.
    /// </summary>
    public Task<OperationReport> RestoreSelectedAsync(IEnumerable<string> actionIds, IProgress<OptimizationProgress>? progress = null, CancellationToken cancellationToken = default) =>
        RunAsync(actionIds, progress, setting => helper.Restore(setting.Id) is { } entry
            ? new(setting.Id, setting.Name, OperationStatus.Restored, $"{setting.Name}：已恢复为“{entry.Original}”。", false, setting.RequiresGameRestart)
            : new(setting.Id, setting.Name, OperationStatus.Skipped, $"{setting.Name}：没有可恢复的记录。", false, false), cancellationToken);

    /// <summary>
    /// Runs the ids in order, reporting each one as starting (null status) and then finished. An
    /// error fails that item only.
    /// </summary>
    private Task<OperationReport> RunAsync(IEnumerable<string> actionIds, IProgress<OptimizationProgress>? progress,
        Func<StandInSetting, OperationResult> run, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // Duplicate ids run only once, and the array length is the Total in every progress report.
        var ids = actionIds.Distinct(StringComparer.Ordinal).ToArray();
        var results = new List<OperationResult>();
        foreach (var id in ids)
        {
            // A cancellation between items throws OperationCanceledException, so the caller gets
            // no report for the items already finished.
            cancellationToken.ThrowIfCancellationRequested();
            var setting = GameOptimizerStandIn.Settings.FirstOrDefault(value => value.Id == id);
            var name = setting?.Name ?? id;
            // The starting report carries the count finished before this item. With three ids, the
            // second item starts at 1 of 3 and finishes at 2 of 3.
            progress?.Report(new(name, null, string.Empty, results.Count, ids.Length));
            OperationResult result;
            try
            {
                // An id that is not in Settings becomes a Failed result instead of an exception.
                result = setting is null
                    ? new(id, name, OperationStatus.Failed, "未知的优化项目。", false, false)
                    : run(setting);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or global::System.Text.Json.JsonException)
            {
                // Only file, access and JSON errors become a Failed result; any other exception
                // ends the whole run.
                result = new(id, name, OperationStatus.Failed, exception.Message, false, false);
            }
            results.Add(result);
            progress?.Report(new(name, result.Status, result.Message, results.Count, ids.Length));
        }
        return new OperationReport(results);
    }, cancellationToken);
}

internal sealed class HostedPowerPlanService(GameOptimizerStandIn helper) : IPowerPlanService
{
    /// <summary>
    /// The first entry of PowerPlans is passed to Current and Apply as the system plan value.
    /// </summary>
    private static string SystemPlan => GameOptimizerStandIn.PowerPlans[0].Id;

    public Task<PowerPlanState> ReadAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var current = helper.Current(GameOptimizerStandIn.PowerPlanId, SystemPlan);
        var options = GameOptimizerStandIn.PowerPlans.Select(plan => new PowerPlanOption(plan.Id, plan.Name)).ToArray();
        // The display name falls back to the raw id when current matches no known plan. CanRestore
        // is true while the journal still holds a power-plan entry.
        return new PowerPlanState(current, options.FirstOrDefault(plan => plan.Id == current)?.Name ?? current, GameOptimizerStandIn.Notice, options,
            helper.Journal().Any(entry => entry.Id == GameOptimizerStandIn.PowerPlanId));
    }, cancellationToken);

    public Task<OperationResult> ApplyAsync(string planId, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // An unknown plan id faults the returned task with ArgumentException instead of returning
        // a Failed result.
        var plan = GameOptimizerStandIn.PowerPlans.FirstOrDefault(value => value.Id == planId)
            ?? throw new ArgumentException("未知的电源计划。", nameof(planId));
        return helper.Apply(GameOptimizerStandIn.PowerPlanId, SystemPlan, plan.Id)
            ? new OperationResult(GameOptimizerStandIn.PowerPlanId, "电源计划", OperationStatus.Applied, $"电源计划已记录为“{plan.Name}”。{GameOptimizerStandIn.Notice}", false, false)
            : new OperationResult(GameOptimizerStandIn.PowerPlanId, "电源计划", OperationStatus.AlreadyConfigured, $"当前已是“{plan.Name}”。", false, false);
    }, cancellationToken);

    /// <summary>
    /// The restored plan's name is looked up in PowerPlans; if no plan matches, the recorded
    /// original id is shown.
    /// </summary>
    public Task<OperationResult> RestoreAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
        helper.Restore(GameOptimizerStandIn.PowerPlanId) is { } entry
            ? new OperationResult(GameOptimizerStandIn.PowerPlanId, "电源计划", OperationStatus.Restored,
                $"已恢复为“{GameOptimizerStandIn.PowerPlans.FirstOrDefault(plan => plan.Id == entry.Original)?.Name ?? entry.Original}”。", false, false)
            : new OperationResult(GameOptimizerStandIn.PowerPlanId, "电源计划", OperationStatus.Skipped, "没有可恢复的电源计划。", false, false), cancellationToken);
}
