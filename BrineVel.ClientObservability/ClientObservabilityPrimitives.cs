namespace BrineVel.ClientObservability;

public sealed record ObservationRuntime(
    string AccountKey,
    ObservationVersions Versions,
    ObservationRecognitionState RecognitionState,
    bool TargetValid,
    long CapturedFrames,
    bool Suspended = false)
{
    /// <summary>
    /// Only the Running state counts as running; NotRunning and Paused read as false.
    /// </summary>
    public bool RecognitionRunning => RecognitionState == ObservationRecognitionState.Running;

    public string? DeviceKey { get; init; }

    public string? AuthenticationSessionKey { get; init; }
}

public sealed record ObservationConsent(
    bool Enabled,
    DateTimeOffset? GrantedAtUtc);

public sealed record ObservationStatisticsPolicy(
    ObservationStatisticsSource Source,
    DateTimeOffset EffectiveFromUtc,
    DateTimeOffset? ConsentGrantedAtUtc = null)
{
    /// <summary>
    /// Statistics stay on for both ProductDefault and UserOptIn sources; only an explicit user
    /// opt-out turns them off.
    /// </summary>
    public bool Enabled => Source is not ObservationStatisticsSource.UserOptOut;
}

public sealed record ObservationHeartbeat(
    Guid HeartbeatId,
    DateTimeOffset ClientSentAtUtc,
    ObservationVersions Versions,
    ObservationRecognitionState RecognitionState,
    ObservationConsent Consent)
{
    /// <summary>
    /// Null when the heartbeat carries no statistics policy, so readers must not treat null as
    /// opted out.
    /// </summary>
    public ObservationStatisticsPolicy? StatisticsPolicy { get; init; }

    public string? DeviceKey { get; init; }

    public string? AuthenticationSessionKey { get; init; }
}

public sealed record ObservationInterval(
    Guid IntervalId,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc);
