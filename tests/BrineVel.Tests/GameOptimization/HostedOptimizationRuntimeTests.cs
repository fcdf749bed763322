using BrineVel.GameOptimization;
using BrineVel.GameOptimization.Windows;

namespace BrineVel.Tests.GameOptimization;

public sealed class HostedOptimizationRuntimeTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinevel-gameopt-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private HostedOptimizationRuntime Runtime() =>
        new(Path.Combine(_root, "BrineVel.GameOptimizer.exe"), Path.Combine(_root, "journal.json"));

    [Fact]
    public async Task OptimizeIsJournalledAndRestoreTakesItBack()
    {
        using var runtime = Runtime();
        var items = await runtime.System.ScanAsync();
        var ids = items.Select(item => item.Definition.Id).ToArray();
        Assert.NotEmpty(ids);
        Assert.All(items, item => Assert.False(item.IsOptimized));

        var progress = new List<OptimizationProgress>();
        var report = await runtime.System.ApplyAsync(ids, new Recorder(progress.Add));
        Assert.All(report.Results, result => Assert.Equal(OperationStatus.Applied, result.Status));
        // Each item reports its start (no status) and its end; the last report counts all items.
        Assert.Equal(ids.Length * 2, progress.Count);
        Assert.Null(progress[0].Status);
        Assert.Equal((ids.Length, ids.Length), (progress[^1].Completed, progress[^1].Total));
        Assert.Equal(ids, (await runtime.System.GetPendingAsync()).Select(entry => entry.ActionId));
        Assert.All(await runtime.System.ScanAsync(), item => Assert.True(item.IsOptimized));
        Assert.All((await runtime.System.ApplyAsync(ids)).Results, result => Assert.Equal(OperationStatus.AlreadyConfigured, result.Status));

        Assert.All((await runtime.System.RestoreAsync()).Results, result => Assert.Equal(OperationStatus.Restored, result.Status));
        Assert.Empty(await runtime.System.GetPendingAsync());
        Assert.Empty((await runtime.System.RestoreAsync()).Results);
        Assert.Equal(OperationStatus.Failed, (await runtime.System.ApplyAsync(["unknown"])).Results.Single().Status);
    }

    [Fact]
    public async Task PowerPlanRestoreReturnsToThePlanBeforeTheApply()
    {
        using var runtime = Runtime();
        var before = await runtime.Power.ReadAsync();
        var target = before.Options.First(option => option.Id != before.CurrentId);

        Assert.Equal(OperationStatus.Applied, (await runtime.Power.ApplyAsync(target.Id)).Status);
        var applied = await runtime.Power.ReadAsync();
        Assert.Equal((target.Id, true), (applied.CurrentId, applied.CanRestore));
        // The power plan has its own restore; one-click restore leaves it alone.
        Assert.Empty(await runtime.System.GetPendingAsync());

        Assert.Equal(OperationStatus.Restored, (await runtime.Power.RestoreAsync()).Status);
        var restored = await runtime.Power.ReadAsync();
        Assert.Equal((before.CurrentId, false), (restored.CurrentId, restored.CanRestore));
    }

    private sealed class Recorder(Action<OptimizationProgress> record) : IProgress<OptimizationProgress>
    {
        public void Report(OptimizationProgress value) => record(value);
    }
}
