/*
 * Drives UsageSessionAccumulator with samples one second apart, each with its own monotonic
 * timestamp and wall-clock time, and checks how a long gap or a wall clock running ahead of the
 * monotonic clock splits the recorded usage. Each Step passes the previous and current samples to
 * Update and collects any batches it returns. A final NotRunning sample ends the session, so
 * exactly one batch comes back.
 */
using BrineVel.ClientObservability;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.ClientObservability;

public sealed class UsageSessionAccumulatorTests
{
    [Theory]
    [InlineData("none", new[] { 7.0 })]
    [InlineData("gap", new[] { 3.0, 3.0 })]        // 7 s between samples is over the 5 s gap
    [InlineData("clock jump", new[] { 3.0, 3.0 })] // wall clock moves 3 s while monotonic moves 1 s
    public void A_gap_or_clock_jump_ends_a_span(string breakKind, double[] expectedSeconds)
    {
        var time = new FakeTimeProvider();
        var accumulator = new UsageSessionAccumulator(time, TimeSpan.FromMinutes(10));
        var versions = new ObservationVersions("1.4.0", null, null, null);
        var start = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var batches = new List<ObservationUsageBatch>();
        ObservationRuntime? previous = null;
        long previousTimestamp = 0, frames = 0;
        double wall = 0, monotonic = 0;
        DateTimeOffset previousUtc = default;
        void Step(double wallStep, double monotonicStep, ObservationRecognitionState state = ObservationRecognitionState.Running)
        {
            wall += wallStep; monotonic += monotonicStep;
            var current = new ObservationRuntime("account-1", versions, state, true, ++frames);
            // Monotonic seconds are turned into FakeTimeProvider ticks, while utc follows the
            // separate wall clock, so the two can drift apart in the clock-jump case.
            var now = (long)(monotonic * time.TimestampFrequency);
            var utc = start.AddSeconds(wall);
            batches.AddRange(accumulator.Update(previous, current, true, true, previousTimestamp, previousUtc, TimeSpan.FromSeconds(5), now, utc));
            previous = current; previousTimestamp = now; previousUtc = utc;
        }

        Step(0, 0);
        for (int i = 0; i < 3; i++) Step(1, 1);
        // Without a break the samples form one span from 0 to 7 s. With a break they form a span
        // from 0 to 3 s and a second 3 s span after it: 10 to 13 s for the gap and 6 to 9 s for
        // the jump.
        if (breakKind == "gap") Step(7, 7);
        else if (breakKind == "clock jump") Step(3, 1);
        else Step(1, 1);
        for (int i = 0; i < 3; i++) Step(1, 1);
        Step(1, 1, ObservationRecognitionState.NotRunning);

        var batch = Assert.Single(batches);
        Assert.NotNull(batch.SessionEndedAtUtc);
        Assert.Equal(expectedSeconds, batch.Intervals.Select(i => (i.EndedAtUtc - i.StartedAtUtc).TotalSeconds));
    }
}
