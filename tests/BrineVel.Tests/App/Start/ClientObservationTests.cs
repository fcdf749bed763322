/*
 * Covers three client observability pieces. ClientObservationActivitySampler turns successive
 * progress snapshots into a recognition state, timed on a FakeTimeProvider. WithEnabled stamps the
 * usage statistics preference with its source and times. ClientSettings keeps that preference
 * through Save and Load in a temporary directory. The sampler test feeds its samples in a fixed
 * order, because each state depends on the previous sample and on the time advanced since it.
 */
using BrineVel.App;
using BrineVel.ClientObservability;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.App.Start;

public sealed class ClientObservationTests
{
    /// <summary>
    /// Only the session flag, frame count, success count and failure count vary between samples.
    /// The other positional values stay fixed at true, true, true, false and 0.
    /// </summary>
    private static ClientObservationProgress Progress(long frames, long successes, bool session = true, long failures = 0) =>
        new(session, true, true, true, false, frames, successes, 0, failures);

    [Fact]
    public void SamplerReportsRunningOnlyWhileRecognitionsCompleteOnAContinuousChain()
    {
        var time = new FakeTimeProvider();
        var sampler = new ClientObservationActivitySampler(time);

        // The first sample has no earlier one to compare with, so it reports Paused even though a
        // success is counted.
        Assert.Equal(ObservationRecognitionState.Paused, sampler.Sample(Progress(10, 1)).State);
        time.Advance(TimeSpan.FromSeconds(1));
        // One second later, successes rise from 1 to 2 with no failures, which is the first case
        // that reports Running.
        var running = sampler.Sample(Progress(20, 2));
        Assert.Equal(ObservationRecognitionState.Running, running.State);
        Assert.True(running.TargetValid);
        time.Advance(TimeSpan.FromSeconds(1));
        // A recognition failure breaks the chain.
        Assert.Equal(ObservationRecognitionState.Paused, sampler.Sample(Progress(30, 3, failures: 1)).State);
        time.Advance(TimeSpan.FromSeconds(6));
        // A gap over five seconds breaks it too.
        Assert.Equal(ObservationRecognitionState.Paused, sampler.Sample(Progress(40, 4, failures: 1)).State);
        time.Advance(TimeSpan.FromSeconds(1));
        // With no session, the state is NotRunning whatever the counts show.
        Assert.Equal(ObservationRecognitionState.NotRunning, sampler.Sample(Progress(50, 5, session: false)).State);
    }

    [Fact]
    public void UsagePreferenceChangeStampsTheUsersChoice()
    {
        // A fixed start time lets the stamped times be compared exactly with time.GetUtcNow().
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero));
        var settings = new ClientSettings();
        // A new ClientSettings has usage statistics enabled.
        Assert.True(ClientUsageStatisticsPolicy.IsEnabled(settings));

        // Opting out sets the source to UserOptOut and EffectiveFromUtc to now, and leaves no
        // consent time.
        settings.UsageStatisticsPreference = settings.UsageStatisticsPreference.WithEnabled(false, time);
        Assert.False(ClientUsageStatisticsPolicy.IsEnabled(settings));
        Assert.Equal(ObservationStatisticsSource.UserOptOut, settings.UsageStatisticsPreference.PolicySource);
        Assert.Equal(time.GetUtcNow(), settings.UsageStatisticsPreference.EffectiveFromUtc);
        Assert.Null(settings.UsageStatisticsPreference.ConsentGrantedAtUtc);

        var optedIn = settings.UsageStatisticsPreference.WithEnabled(true, time);
        Assert.Equal(ObservationStatisticsSource.UserOptIn, optedIn.PolicySource);
        Assert.Equal(time.GetUtcNow(), optedIn.ConsentGrantedAtUtc);
        // Enabling an already enabled preference returns the same instance, so the consent time is
        // not stamped again.
        Assert.Same(optedIn, optedIn.WithEnabled(true, time));
    }

    [Fact]
    public void SettingsKeepTheUsagePreferenceAcrossStarts()
    {
        // A fresh directory name for each run keeps runs from reading each other's settings.
        var root = Path.Combine(Path.GetTempPath(), "brinevel-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Loading from a directory that does not exist yet still yields the enabled default.
            Assert.True(ClientSettings.Load(root).UsageStatisticsPreference.Enabled);
            var settings = new ClientSettings();
            settings.UsageStatisticsPreference = settings.UsageStatisticsPreference.WithEnabled(false);
            settings.Save(root);

            // Record equality compares the whole preference, including the source and the stamped
            // times, after the round trip.
            Assert.Equal(settings.UsageStatisticsPreference, ClientSettings.Load(root).UsageStatisticsPreference);
        }
        finally
        {
            // The directory exists only if Save created it.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
