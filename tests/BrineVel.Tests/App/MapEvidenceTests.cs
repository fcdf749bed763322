/*
 * Tests MapEvidenceGate and PreparedMapCache. The gate confirms a value after two samples at
 * different times, holds it through short gaps, and starts over when time runs backwards. The
 * cache is bounded, keyed by PreparedMapKey and scoped by a string. Its tests follow ownership: a
 * taken value is reset once and handed out, evicted values and values from a replaced scope are
 * disposed, and a value whose reset throws is disposed instead of returned.
 */
using BrineVel.App;
using BrineVel.App.MapTracking;

namespace BrineVel.Tests.App;

public sealed class MapEvidenceTests
{
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void GateConfirmsOnTheSecondSampleHoldsThroughBriefLossThenDrops()
    {
        // 450 ms is the gap limit passed to the gate.
        var gate = new MapEvidenceGate<string>(TimeSpan.FromMilliseconds(450));
        Assert.False(gate.Observe("map", T0)!.Confirmed);
        // The same timestamp again is one frame, not a second sample.
        Assert.False(gate.Observe("map", T0)!.Confirmed);
        Assert.True(gate.Observe("map", T0.AddMilliseconds(100))!.Confirmed);
        // A missing sample 100 ms after confirmation keeps the value, flagged as holding.
        var held = gate.Observe(null, T0.AddMilliseconds(200))!;
        Assert.True(held is { Confirmed: true, Holding: true, Value: "map" });
        // 660 ms is 560 ms after the last positive sample at 100 ms, beyond 450 ms, so the gate
        // drops the value.
        Assert.Null(gate.Observe(null, T0.AddMilliseconds(660)));
    }

    [Fact]
    public void GateResetsWhenTimeRunsBackwards()
    {
        var gate = new MapEvidenceGate<string>(TimeSpan.FromMilliseconds(450));
        gate.Observe("map", T0);
        gate.Observe("map", T0.AddMilliseconds(100));
        // 50 ms lies before the previous 100 ms sample, so the gate starts over and this counts as
        // a first sample.
        Assert.False(gate.Observe("map", T0.AddMilliseconds(50))!.Confirmed);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void GapBeyondTheMaximumKeepsAConfirmedValueOnlyWhenResuming(bool resume, bool confirmed)
    {
        var gate = new MapEvidenceGate<string>(TimeSpan.FromMilliseconds(450), resumeConfirmedPositive: resume);
        gate.Observe("map", T0);
        gate.Observe("map", T0.AddMilliseconds(100));
        // The 2 s gap exceeds 450 ms; the confirmation survives only with resumeConfirmedPositive.
        Assert.Equal(confirmed, gate.Observe("map", T0.AddSeconds(2))!.Confirmed);
    }

    /// <summary>
    /// Records resets and disposal so the tests can see what the cache did with each value.
    /// </summary>
    private sealed class Prepared : IDisposable
    {
        internal int Resets;
        internal bool Disposed;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Keys differ only by view name; every other field is fixed.
    /// </summary>
    private static PreparedMapKey Key(string view) => new("map.png", "AB", view, 10, 10, null);

    [Fact]
    public async Task CacheHandsBackAResetValueOnceAndEvictsTheOldest()
    {
        // Capacity 2, so storing a third value evicts the oldest.
        var cache = new PreparedMapCache<Prepared>(2);
        cache.SetScope("pack|db|常规");
        var (a, b, c) = (new Prepared(), new Prepared(), new Prepared());
        Task Reset(Prepared p) { p.Resets++; return Task.CompletedTask; }
        cache.Store(Key("a"), a, null, Reset);
        // b is stored together with a 20 ms task that is still running.
        cache.Store(Key("b"), b, Task.Delay(20), Reset);
        cache.Store(Key("c"), c, null, Reset);
        // Taking b resets it once and removes it, so a second take finds nothing.
        Assert.Same(b, await cache.TakeAsync(Key("b")));
        Assert.Equal(1, b.Resets);
        Assert.Null(await cache.TakeAsync(Key("b")));
        // a was the oldest entry when c arrived and was disposed on eviction.
        Assert.True(a.Disposed);
        // Another scope never hands out values prepared for the previous one.
        cache.SetScope("pack|db|机密");
        Assert.Null(await cache.TakeAsync(Key("c")));
        Assert.True(c.Disposed);
    }

    [Fact]
    public async Task CacheDisposesAValueWhoseResetFails()
    {
        var cache = new PreparedMapCache<Prepared>(2);
        var value = new Prepared();
        cache.Store(Key("a"), value, null, _ => throw new InvalidOperationException());
        Assert.Null(await cache.TakeAsync(Key("a")));
        Assert.True(value.Disposed);
    }
}
