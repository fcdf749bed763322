/*
 * Defines the observation types: a diagnostic record, a transport that reports every send as
 * disabled, and option defaults for timing and queue limits. The transport returns its result at
 * once and never sends anything.
 */
namespace BrineVel.ClientObservability;

/// <summary>
/// Only Kind is required; every other positional value defaults to null, zero or false.
/// </summary>
public sealed record ObservationDiagnostic(
    ObservationDiagnosticKind Kind,
    ObservationSendStatus? Status = null,
    int? HttpStatus = null,
    int Count = 0,
    Guid? HeartbeatId = null,
    DateTimeOffset? ClientSentAtUtc = null,
    bool? UsageConsentEnabled = null,
    bool? UsageConsentHasGrantedAt = null,
    DateTimeOffset? ServerReceivedAtUtc = null,
    ObservationVersions? Versions = null,
    ObservationRecognitionState? RecognitionState = null,
    ObservationStatisticsSource? StatisticsSource = null,
    bool? StatisticsEnabled = null,
    bool StatisticsPolicyAcknowledged = false)
{
    /// <summary>
    /// These init-only properties sit outside the positional list, so they are set with an object
    /// initializer and are left out of Deconstruct.
    /// </summary>
    public Guid? BatchId { get; init; }
    public Guid? SessionId { get; init; }
}

public sealed class DisabledObservationTransport : IObservationTransport
{
    /// <summary>
    /// Arguments and the token are ignored; the task is already completed with Disabled.
    /// </summary>
    public Task<ObservationSendResult> SendHeartbeatAsync(string expectedAccountKey, ObservationHeartbeat heartbeat, CancellationToken cancellation) =>
        Task.FromResult(new ObservationSendResult(ObservationSendStatus.Disabled));

    public Task<ObservationSendResult> SendUsageAsync(string expectedAccountKey, ObservationUsageBatch batch, CancellationToken cancellation) =>
        Task.FromResult(new ObservationSendResult(ObservationSendStatus.Disabled));
}

public sealed record ObservationOptions
{
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan HeartbeatJitter { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan ActivityInterval { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan MaximumSampleGap { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan MaximumQueueAge { get; init; } = TimeSpan.FromDays(7);
    public int MaximumQueuedBatches { get; init; } = 256;
    /// <summary>
    /// 4 * 1024 * 1024 gives 4,194,304 bytes (4 MiB).
    /// </summary>
    public int MaximumQueueBytes { get; init; } = 4 * 1024 * 1024;
}
