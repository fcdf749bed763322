/*
 * Sends heartbeats and usage batches as authenticated JSON POSTs to one fixed HTTPS origin, and
 * turns each response into Accepted, Retryable, Rejected, Unauthorized or Disabled. A heartbeat
 * decides whether the v2 statistics-policy format applies, and an accepted v2 heartbeat records an
 * acknowledgement of its policy. A usage batch that carries a policy is sent only when that
 * recorded acknowledgement matches the same account, device, session and normalized policy. A
 * generation counter, read and written under a lock, lets only the newest heartbeat's outcome
 * change the acknowledgement. Both send paths go through SendAsync, which gets a token from the
 * authentication object and checks the response body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;

namespace BrineVel.ClientObservability;

public sealed class AuthenticatedObservationHttpTransport : IObservationTransport
{
    private readonly HttpClient _client;
    private readonly IObservationAuthentication _authentication;
    private readonly TimeProvider _time;
    private readonly bool _enabled;
    private readonly bool _statisticsV2Enabled;
    /// <summary>
    /// Policy the server last acknowledged, with its account, device and session. While null, usage
    /// batches that carry a policy are returned as Disabled.
    /// </summary>
    private Acknowledgement? _acknowledgement;
    /// <summary>
    /// Bumped by each heartbeat, so a slower, older heartbeat that finishes late cannot overwrite
    /// state set by a newer one.
    /// </summary>
    private long _heartbeatGeneration;
    private readonly object _acknowledgementGate = new();
    public AuthenticatedObservationHttpTransport(HttpClient client, IObservationAuthentication authentication,
        bool enabled = false, TimeProvider? time = null, bool statisticsV2Enabled = false)
    {
        // The base address must be exactly https on the approved host, port 443 and root path, or
        // construction throws.
        var origin = client.BaseAddress;
        if (origin is null || origin.Scheme != Uri.UriSchemeHttps || origin.Host != "api.telemetry-host.example" ||
            origin.Port != 443 || origin.AbsolutePath != "/")
        {
            throw new ArgumentException("observation_origin_not_approved");
        }
        // BaseAddress is known to be non-null here. User info, a query or a fragment are also
        // refused.
        if (!string.IsNullOrEmpty(client.BaseAddress!.UserInfo) ||
            !string.IsNullOrEmpty(client.BaseAddress.Query) ||
            !string.IsNullOrEmpty(client.BaseAddress.Fragment))
        {
            throw new ArgumentException("observation_origin_not_approved");
        }
        _client = client; _authentication = authentication; _enabled = enabled;
        _time = time ?? TimeProvider.System;
        _statisticsV2Enabled = statisticsV2Enabled;
    }
    public async Task<ObservationSendResult> SendHeartbeatAsync(string expectedAccountKey, ObservationHeartbeat heartbeat, CancellationToken cancellation)
    {
        if (!_enabled) return new ObservationSendResult(ObservationSendStatus.Disabled, null, null);
        var policy = heartbeat.StatisticsPolicy;
        // Normalized once, so the v2 check, the acknowledgement comparison and serialization all
        // use the same policy value.
        if (policy is not null) heartbeat = heartbeat with { StatisticsPolicy = ObservationWire.NormalizeStatisticsPolicy(policy) };
        // v2 needs the feature flag, a policy, and an effective time no later than the send time
        // converted by MicrosecondUtc.
        var v2 = _statisticsV2Enabled &&
            heartbeat.StatisticsPolicy is { } policyV2 &&
            policyV2.EffectiveFromUtc <= ObservationWire.MicrosecondUtc(heartbeat.ClientSentAtUtc);
        // Only an enabled policy sent in v2 mode becomes a candidate acknowledgement; in every
        // other case the candidate is null.
        var pendingAcknowledgement = v2 &&
            heartbeat.StatisticsPolicy is { Enabled: true } policyToAcknowledge
            ? new Acknowledgement(expectedAccountKey, heartbeat.DeviceKey, heartbeat.AuthenticationSessionKey, policyToAcknowledge)
            : null;
        long generation;
        lock (_acknowledgementGate)
        {
            generation = ++_heartbeatGeneration;
            // Record equality compares all four members. The stored acknowledgement survives only
            // if this heartbeat would acknowledge the identical tuple, so usage for a changed
            // policy is blocked while the heartbeat is in flight.
            if (_acknowledgement != pendingAcknowledgement) _acknowledgement = null;
        }
        // In v1 format, a heartbeat that carries a policy is sent with its Consent replaced by
        // ObservationConsent(false, null).
        var body = v2
            ? ObservationWire.SerializeHeartbeatV2(heartbeat)
            : ObservationWire.SerializeHeartbeat(heartbeat.StatisticsPolicy is null
                ? heartbeat
                : heartbeat with { Consent = new ObservationConsent(false, null) });
        ObservationSendResult result = await SendAsync(
                expectedAccountKey,
                "/api/v1/client/heartbeat",
                body,
                heartbeat.HeartbeatId,
                "heartbeat_id",
                v2 ? 2 : 1,
                cancellation)
            .ConfigureAwait(false);
        lock (_acknowledgementGate)
        {
            // A newer heartbeat started during the await, so this older result must not change the
            // acknowledgement.
            if (generation == _heartbeatGeneration)
            {
                if (result.Status == ObservationSendStatus.Accepted && result.StatisticsPolicyAcknowledged)
                {
                    _acknowledgement = pendingAcknowledgement;
                }
                else if (result.Status is ObservationSendStatus.Unauthorized or ObservationSendStatus.Rejected)
                {
                    _acknowledgement = null;
                }
            }
        }
        return result;
    }
    public Task<ObservationSendResult> SendUsageAsync(string expectedAccountKey, ObservationUsageBatch batch, CancellationToken cancellation)
    {
        if (!_enabled) return Task.FromResult(new ObservationSendResult(ObservationSendStatus.Disabled, null, null));
        var policy = batch.StatisticsPolicy;
        if (policy is not null)
        {
            policy = ObservationWire.NormalizeStatisticsPolicy(policy);
            lock (_acknowledgementGate)
            {
                var candidate = new Acknowledgement(expectedAccountKey, batch.DeviceKey, batch.AuthenticationSessionKey, policy);
                // Dropped as Disabled if v2 is off, the policy is disabled, no matching
                // acknowledgement exists, or the session or any interval started before the
                // effective time. Batches without a policy skip these checks.
                if (!_statisticsV2Enabled ||
                    !policy.Enabled ||
                    _acknowledgement != candidate ||
                    ObservationWire.MicrosecondUtc(batch.SessionStartedAtUtc) < policy.EffectiveFromUtc ||
                    batch.Intervals.Any(interval => ObservationWire.MicrosecondUtc(interval.StartedAtUtc) < policy.EffectiveFromUtc))
                {
                    return Task.FromResult(new ObservationSendResult(ObservationSendStatus.Disabled, null, null));
                }
            }
        }
        return SendAsync(
            expectedAccountKey,
            "/api/v1/client/usage-batches",
            ObservationWire.SerializeUsage(batch),
            batch.BatchId,
            "batch_id",
            1,
            cancellation);
    }
    private async Task<ObservationSendResult> SendAsync(
        string account,
        string path,
        byte[] body,
        Guid id,
        string idField,
        int expectedSchema,
        CancellationToken cancellation)
    {
        if (!_enabled) return new ObservationSendResult(ObservationSendStatus.Disabled, null, null);
        try
        {
            // ExecuteAsync supplies the token and a cancellation. An
            // ObservationUnauthorizedException thrown inside reaches the catch below and becomes
            // Unauthorized.
            return await _authentication.ExecuteAsync(account, async (token, tokenCancellation) =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                using HttpResponseMessage response = await _client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        tokenCancellation)
                    .ConfigureAwait(false);
                int status = (int)response.StatusCode;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new ObservationUnauthorizedException();
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // A Retry-After delta wins. An absolute date becomes a delay measured against
                    // _time. A zero or negative delay, such as a date 30s in the past, becomes
                    // null.
                    TimeSpan? delay = response.Headers.RetryAfter?.Delta ??
                        (response.Headers.RetryAfter?.Date is { } retryAfter ? retryAfter - _time.GetUtcNow() : null);
                    return new ObservationSendResult(ObservationSendStatus.Retryable, status, delay > TimeSpan.Zero ? delay : null);
                }
                if (status >= 500) return new ObservationSendResult(ObservationSendStatus.Retryable, status, null);
                if (status != 200)
                {
                    bool consentRequired = false;
                    // Only a 403 body is checked for the consent code. Bad JSON, missing
                    // properties or an oversized body leave consentRequired false.
                    if (status == 403)
                    {
                        try
                        {
                            using var problem = JsonDocument.Parse(await ReadBoundedAsync(response.Content, tokenCancellation).ConfigureAwait(false));
                            consentRequired = problem.RootElement
                                .GetProperty("error")
                                .GetProperty("code")
                                .GetString() == "usage_statistics_consent_required";
                        }
                        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or InvalidDataException)
                        {
                        }
                    }
                    return new ObservationSendResult(ObservationSendStatus.Rejected, status, null, consentRequired);
                }
                // A missing or wrongly typed schema_version or id throws, which the outer catch
                // turns into Retryable.
                using var doc = JsonDocument.Parse(await ReadBoundedAsync(response.Content, tokenCancellation).ConfigureAwait(false));
                int schemaVersion = doc.RootElement.GetProperty("schema_version").GetInt32();
                // A v1 answer to a v2 heartbeat is a definite refusal: Rejected, which also clears
                // the acknowledgement.
                if (expectedSchema == 2 && schemaVersion == 1)
                    return new ObservationSendResult(ObservationSendStatus.Rejected, status, null);
                // A wrong schema, a mismatched id, or an absent or unparsable received_at is
                // treated as transient.
                if (schemaVersion != expectedSchema || doc.RootElement.GetProperty(idField).GetGuid() != id ||
                    !doc.RootElement.TryGetProperty("received_at", out var receivedAt) ||
                    !receivedAt.TryGetDateTimeOffset(out var value))
                    return new ObservationSendResult(ObservationSendStatus.Retryable, status, null);
                // Heartbeats also need a parsable online_until and next_heartbeat_seconds of
                // exactly 60.
                if (idField == "heartbeat_id" && (!doc.RootElement.TryGetProperty("online_until", out var onlineUntil) ||
                    !onlineUntil.TryGetDateTimeOffset(out _) ||
                    doc.RootElement.GetProperty("next_heartbeat_seconds").GetInt32() != 60))
                    return new ObservationSendResult(ObservationSendStatus.Retryable, status, null);
                // Only v2 heartbeats report an acknowledged policy. Usage batches never do.
                return new ObservationSendResult(ObservationSendStatus.Accepted, status, null,
                    ReceivedAtUtc: value,
                    StatisticsPolicyAcknowledged: expectedSchema == 2 && idField == "heartbeat_id");
            }, cancellation).ConfigureAwait(false);
        }
        catch (ObservationUnauthorizedException)
        {
            return new ObservationSendResult(ObservationSendStatus.Unauthorized, 401, null);
        }
        catch (OperationCanceledException) { throw; }
        catch { return new ObservationSendResult(ObservationSendStatus.Retryable, null, null); }
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken cancellation)
    {
        using var input = await content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[1_024];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            if (read == 0) return output.ToArray();
            // The cap allows exactly 8,192 bytes. Eight full 1,024-byte reads reach it, and any
            // further nonzero read throws.
            if (output.Length + read > 8_192) throw new InvalidDataException("observation_response_too_large");
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Positional record, so equality compares account, device, session and policy by value.
    /// </summary>
    private sealed record Acknowledgement(string Account, string? Device, string? AuthenticationSession, ObservationStatisticsPolicy Policy);
}
/// <summary>
/// Thrown inside the request delegate to mark a 401, carrying HttpStatusCode.Unauthorized.
/// </summary>
public sealed class ObservationUnauthorizedException : HttpRequestException
{
    public ObservationUnauthorizedException() : base("observation_unauthorized", null, HttpStatusCode.Unauthorized) { }
}
