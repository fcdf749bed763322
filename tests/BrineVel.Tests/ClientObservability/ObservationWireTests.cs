/*
 * Checks the JSON that ObservationWire produces for heartbeats and usage batches, and the checks
 * it runs before writing. Version 1 heartbeats carry statistics_consent with policy usage-v1.
 * Version 2 carries observation_statistics_policy with usage-v2. Usage intervals are sorted by
 * start. Short or overlapping intervals and policies whose consent time does not fit the source
 * throw ArgumentException. A fixed instant makes every timestamp exact.
 */
using System.Text.Json;
using BrineVel.ClientObservability;

namespace BrineVel.Tests.ClientObservability;

public sealed class ObservationWireTests
{
    private static readonly DateTimeOffset At = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Only the client version is set; the other versions are null and must serialize as JSON null.
    /// </summary>
    private static readonly ObservationVersions Versions = new("1.4.0", null, null, null);

    [Fact]
    public void Heartbeat_v1_carries_consent_and_microsecond_timestamps()
    {
        // 1234567 ticks is 0.1234567 s. The wire keeps six fractional digits, giving .123456, so
        // the extra digit is cut off, not rounded up to .123457.
        var heartbeat = new ObservationHeartbeat(Guid.NewGuid(), At.AddTicks(1234567), Versions, ObservationRecognitionState.Paused, new(true, At));

        var json = JsonDocument.Parse(ObservationWire.SerializeHeartbeat(heartbeat)).RootElement;

        Assert.Equal(1, json.GetProperty("schema_version").GetInt32());
        Assert.Equal("2025-03-01T08:00:00.123456Z", json.GetProperty("client_sent_at_utc").GetString());
        Assert.Equal("paused", json.GetProperty("recognition_state").GetString());
        Assert.Equal(JsonValueKind.Null, json.GetProperty("model_version").ValueKind);
        var consent = json.GetProperty("statistics_consent");
        Assert.True(consent.GetProperty("enabled").GetBoolean());
        Assert.Equal("usage-v1", consent.GetProperty("policy_version").GetString());
    }

    [Fact]
    public void Heartbeat_v2_carries_the_statistics_policy_instead_of_consent()
    {
        var heartbeat = new ObservationHeartbeat(Guid.NewGuid(), At, Versions, ObservationRecognitionState.Running, new(false, null))
        {
            StatisticsPolicy = new(ObservationStatisticsSource.UserOptIn, At.AddMinutes(-1), At.AddMinutes(-2))
        };

        var json = JsonDocument.Parse(ObservationWire.SerializeHeartbeatV2(heartbeat)).RootElement;

        Assert.Equal(2, json.GetProperty("schema_version").GetInt32());
        // Version 2 replaces the consent object entirely and does not send it next to the policy.
        Assert.False(json.TryGetProperty("statistics_consent", out _));
        var policy = json.GetProperty("observation_statistics_policy");
        Assert.Equal("user_opt_in", policy.GetProperty("source").GetString());
        Assert.Equal("usage-v2", policy.GetProperty("policy_version").GetString());
        Assert.Equal("2025-03-01T07:58:00.000000Z", policy.GetProperty("consent_granted_at_utc").GetString());
    }

    [Fact]
    public void Usage_lists_intervals_in_start_order()
    {
        var late = new ObservationInterval(Guid.NewGuid(), At.AddSeconds(10), At.AddSeconds(20));
        var early = new ObservationInterval(Guid.NewGuid(), At, At.AddSeconds(5));
        // Intervals are passed late-first; the output must list early then late.
        var batch = new ObservationUsageBatch(Guid.NewGuid(), Guid.NewGuid(), At, At.AddSeconds(30), At.AddSeconds(30), Versions, [late, early]);

        var json = JsonDocument.Parse(ObservationWire.SerializeUsage(batch)).RootElement;

        Assert.Equal(1, json.GetProperty("schema_version").GetInt32());
        Assert.Equal([early.IntervalId, late.IntervalId], json.GetProperty("intervals").EnumerateArray().Select(i => i.GetProperty("interval_id").GetGuid()));
        Assert.Equal("2025-03-01T08:00:30.000000Z", json.GetProperty("session_ended_at_utc").GetString());
    }

    [Theory]
    [InlineData(0.5, 0)]   // shorter than a second
    [InlineData(5, 3)]     // overlaps the previous interval
    public void Usage_refuses_bad_intervals(double seconds, double overlap)
    {
        var first = new ObservationInterval(Guid.NewGuid(), At, At.AddSeconds(5));
        // Row one: overlap 0 and 0.5 s gives a 5.0–5.5 s interval, which is too short. Row two:
        // overlap 3 and 5 s gives 2–7 s, which overlaps the first interval at 0–5 s.
        var second = new ObservationInterval(Guid.NewGuid(), At.AddSeconds(5 - overlap), At.AddSeconds(5 - overlap + seconds));
        var batch = new ObservationUsageBatch(Guid.NewGuid(), Guid.NewGuid(), At, null, At.AddMinutes(1), Versions, [first, second]);

        Assert.Throws<ArgumentException>(() => ObservationWire.SerializeUsage(batch));
    }

    [Theory]
    [InlineData(ObservationStatisticsSource.UserOptIn, null)]     // opt-in without a consent time
    [InlineData(ObservationStatisticsSource.UserOptIn, 1)]        // consent after the effective time
    [InlineData(ObservationStatisticsSource.ProductDefault, -1)]  // product default with a consent time
    public void Statistics_policy_is_refused_when_consent_time_does_not_fit_the_source(ObservationStatisticsSource source, int? consentMinutes)
    {
        // The middle argument is the effective time At, and consentMinutes shifts the consent time
        // from it: +1 puts consent after the effective time, and null means no consent time.
        var policy = new ObservationStatisticsPolicy(source, At, consentMinutes is { } m ? At.AddMinutes(m) : null);

        Assert.Throws<ArgumentException>(() => ObservationWire.ValidateStatisticsPolicy(policy));
    }
}
