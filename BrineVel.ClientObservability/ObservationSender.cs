/*
 * Immutable records: one carries a session's usage intervals, version data and optional policy and
 * keys; the other describes how a send attempt ended.
 */
using System.Text.Json;

namespace BrineVel.ClientObservability;

public sealed record ObservationUsageBatch(
    Guid BatchId,
    Guid SessionId,
    DateTimeOffset SessionStartedAtUtc,
    DateTimeOffset? SessionEndedAtUtc,
    DateTimeOffset GeneratedAtUtc,
    ObservationVersions Versions,
    IReadOnlyList<ObservationInterval> Intervals)
{
    public ObservationStatisticsPolicy? StatisticsPolicy { get; init; }

    public string? DeviceKey { get; init; }

    public string? AuthenticationSessionKey { get; init; }
}

/// <summary>
/// Only Status is required; the other members default to null or false, so a result sets just the
/// details that apply to its outcome.
/// </summary>
public sealed record ObservationSendResult(
    ObservationSendStatus Status,
    int? HttpStatus = null,
    TimeSpan? RetryAfter = null,
    bool ConsentRequired = false,
    DateTimeOffset? ReceivedAtUtc = null,
    bool StatisticsPolicyAcknowledged = false);
