/*
 * Drives the observation reporter and its authenticated HTTP transport against a scripted
 * ReplyHandler and a FakeTimeProvider, so every send and every backoff happens only when the test
 * moves the clock. The reporter takes state through Update and sends only when PumpAsync runs. The
 * tests read what went out from handler.Sent and what the reporter decided from PendingBatches or
 * its diagnostic callback. The last test calls the transport directly to check how each failure
 * reply becomes a send status, a consent flag and a retry delay.
 */
using System.Net;
using System.Text.Json;
using BrineVel.ClientObservability;
using Microsoft.Extensions.Time.Testing;

namespace BrineVel.Tests.ClientObservability;

public sealed class ObservationReporterTests
{
    /// <summary>
    /// Shared version set; the second test makes an invalid copy of it with a with-expression.
    /// </summary>
    private static readonly ObservationVersions Versions = new("1.4.0", "drops-7", "pack-7", 12);

    [Fact]
    public async Task Reporter_sends_heartbeat_then_usage_batch_and_keeps_it_queued_on_retryable_failure()
    {
        // A fixed start time keeps the echoed received_at values and the interval timestamps the
        // same on every run.
        var time = new FakeTimeProvider(new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero));
        // The handler lambda captures this flag, so changing it mid-test changes the reply to the
        // next usage send without building a new transport.
        bool usageFails = true;
        var handler = new ReplyHandler((request, body) =>
        {
            using var sent = JsonDocument.Parse(body);
            var now = time.GetUtcNow().ToString("O");
            // Heartbeat replies echo the sent heartbeat_id and use schema 2; the theory below
            // shows that a 200 heartbeat reply with the schema 1 body is rejected.
            if (request.RequestUri!.AbsolutePath == ObservationWire.HeartbeatPath)
                return ReplyHandler.Json(HttpStatusCode.OK,
                    $$"""{"schema_version":2,"heartbeat_id":"{{sent.RootElement.GetProperty("heartbeat_id").GetGuid()}}","received_at":"{{now}}","online_until":"{{now}}","next_heartbeat_seconds":60}""");
            // Any other path is the usage upload; the 503 reply is what keeps the batch queued as
            // retryable.
            if (usageFails) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            return ReplyHandler.Json(HttpStatusCode.OK,
                $$"""{"schema_version":1,"batch_id":"{{sent.RootElement.GetProperty("batch_id").GetGuid()}}","received_at":"{{now}}"}""");
        });
        var transport = new AuthenticatedObservationHttpTransport(
            new HttpClient(handler) { BaseAddress = new Uri("https://api.telemetry-host.example/") },
            new TokenAuthentication(), enabled: true, time, statisticsV2Enabled: true);
        await using var reporter = new ObservationReporter(transport, time,
            new ObservationOptions { ActivityInterval = TimeSpan.FromSeconds(10) }, () => 0);
        var policy = new ObservationStatisticsPolicy(ObservationStatisticsSource.ProductDefault, time.GetUtcNow().AddHours(-1));
        ObservationRuntime Sample(long frames) =>
            new("account-1", Versions, ObservationRecognitionState.Running, true, frames) { DeviceKey = "device-1", AuthenticationSessionKey = "session-1" };

        reporter.Update(Sample(1), policy);
        await reporter.PumpAsync();
        // The first pump sends only the heartbeat, because one Update has not yet completed an
        // activity interval.
        var heartbeat = Assert.Single(handler.Sent);
        Assert.Equal("Bearer token-account-1", heartbeat.Request.Headers.Authorization!.ToString());
        Assert.Equal(2, JsonDocument.Parse(heartbeat.Body).RootElement.GetProperty("schema_version").GetInt32());

        // Eleven one-second steps take the clock 11 s past the start, beyond the 10 s
        // ActivityInterval, so exactly one batch is queued before the next pump.
        for (int frame = 2; frame <= 12; frame++)
        {
            time.Advance(TimeSpan.FromSeconds(1));
            reporter.Update(Sample(frame), policy);
        }
        Assert.Equal(1, reporter.PendingBatches);
        await reporter.PumpAsync();
        Assert.Equal(2, handler.Sent.Count);
        // The 503 reply counts as a sent request but leaves the batch queued.
        Assert.Equal(1, reporter.PendingBatches);

        // The retry waits for the backoff (5 s with no jitter), then the same batch goes again.
        usageFails = false;
        // Pumping at once sends nothing because the backoff has not yet run out.
        await reporter.PumpAsync();
        Assert.Equal(2, handler.Sent.Count);
        time.Advance(TimeSpan.FromSeconds(5));
        await reporter.PumpAsync();
        Assert.Equal(3, handler.Sent.Count);
        Assert.Equal(0, reporter.PendingBatches);
        var usage = JsonDocument.Parse(handler.Sent[2].Body).RootElement;
        // The retry sends the failed batch again with its batch_id unchanged.
        Assert.Equal(JsonDocument.Parse(handler.Sent[1].Body).RootElement.GetProperty("batch_id").GetGuid(), usage.GetProperty("batch_id").GetGuid());
        Assert.Equal(ObservationWire.UsagePath, handler.Sent[2].Request.RequestUri!.AbsolutePath);
        // Ten seconds ran before the flush; the trailing second stays back for the next batch.
        var interval = usage.GetProperty("intervals")[0];
        Assert.Equal(TimeSpan.FromSeconds(9), interval.GetProperty("ended_at_utc").GetDateTimeOffset() - interval.GetProperty("started_at_utc").GetDateTimeOffset());
    }

    [Fact]
    public async Task Heartbeat_with_an_invalid_payload_waits_for_the_next_interval()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero));
        // An empty 200 reply; the assertions show that no request ever reaches it.
        var handler = new ReplyHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        var transport = new AuthenticatedObservationHttpTransport(
            new HttpClient(handler) { BaseAddress = new Uri("https://api.telemetry-host.example/") },
            new TokenAuthentication(), enabled: true, time, statisticsV2Enabled: true);
        // Keeps only the statuses of heartbeat results from the diagnostic callback.
        var results = new List<ObservationSendStatus?>();
        await using var reporter = new ObservationReporter(transport, time, null, () => 0,
            diagnostic => { if (diagnostic.Kind == ObservationDiagnosticKind.HeartbeatResult) results.Add(diagnostic.Status); });
        // "unknown" is no model version the wire takes, so the heartbeat fails before it is sent.
        reporter.Update(new("account-1", Versions with { ModelVersion = "unknown" }, ObservationRecognitionState.Running, true, 1)
            { DeviceKey = "device-1", AuthenticationSessionKey = "session-1" },
            new ObservationStatisticsPolicy(ObservationStatisticsSource.ProductDefault, time.GetUtcNow().AddHours(-1)));

        // Two pumps one second apart: the failed heartbeat is reported once and is not tried again
        // within that second.
        await reporter.PumpAsync();
        time.Advance(TimeSpan.FromSeconds(1));
        await reporter.PumpAsync();

        Assert.Equal([ObservationSendStatus.InvalidPayload], results);
        Assert.Empty(handler.Sent);
    }

    [Theory]
    [InlineData(429, "", ObservationSendStatus.Retryable, false)]
    [InlineData(403, """{"error":{"code":"usage_statistics_consent_required"}}""", ObservationSendStatus.Rejected, true)]
    [InlineData(200, """{"schema_version":1,"heartbeat_id":"00000000-0000-0000-0000-000000000001","received_at":"2025-03-01T08:00:00Z"}""", ObservationSendStatus.Rejected, false)]
    [InlineData(401, "", ObservationSendStatus.Unauthorized, false)]
    public async Task Transport_maps_failure_replies(int status, string body, ObservationSendStatus expected, bool consentRequired)
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero));
        var handler = new ReplyHandler((_, _) =>
        {
            var reply = ReplyHandler.Json((HttpStatusCode)status, body);
            // Only the 429 reply carries Retry-After, and the last assertion expects those 30 s
            // back as RetryAfter and null for every other status.
            if (status == 429) reply.Headers.RetryAfter = new(TimeSpan.FromSeconds(30));
            return reply;
        });
        var transport = new AuthenticatedObservationHttpTransport(
            new HttpClient(handler) { BaseAddress = new Uri("https://api.telemetry-host.example/") },
            new TokenAuthentication(), enabled: true, time, statisticsV2Enabled: true);
        // The heartbeat carries a statistics policy that took effect an hour before the fake
        // clock's time, the same kind of policy the reporter tests pass to Update.
        var heartbeat = new ObservationHeartbeat(Guid.NewGuid(), time.GetUtcNow(), Versions, ObservationRecognitionState.Running, new(false, null))
        {
            StatisticsPolicy = new(ObservationStatisticsSource.ProductDefault, time.GetUtcNow().AddHours(-1))
        };

        var result = await transport.SendHeartbeatAsync("account-1", heartbeat, CancellationToken.None);

        Assert.Equal(expected, result.Status);
        Assert.Equal(consentRequired, result.ConsentRequired);
        Assert.Equal(status == 429 ? TimeSpan.FromSeconds(30) : null, result.RetryAfter);
    }
}
