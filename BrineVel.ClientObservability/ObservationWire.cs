/*
 * Turns heartbeat and usage-batch inputs into UTF-8 JSON request bodies, checking every field
 * first and throwing ArgumentException with a short code such as "invalid_batch" when a rule
 * fails. All three serializers share ValidateVersions and one JsonSerializerOptions whose
 * converter writes each timestamp as UTC truncated to whole microseconds. The second heartbeat
 * schema normalizes its statistics policy first, rounding its timestamps up to the microsecond,
 * and compares them with the send time at that same precision. Usage batches are sorted by
 * interval start, then checked for overlap, bounds and total duration, and finally capped in size.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.ClientObservability;

public static class ObservationWire
{
    /// <summary>
    /// Sent as policy_version only by the schema-1 heartbeat, and only while consent is enabled;
    /// otherwise that field is null.
    /// </summary>
    public const string PolicyVersion = "usage-v1";
    /// <summary>
    /// Sent unconditionally as policy_version in every schema-2 heartbeat.
    /// </summary>
    public const string StatisticsPolicyVersion = "usage-v2";
    public const string HeartbeatPath = "/api/v1/client/heartbeat";
    public const string UsagePath = "/api/v1/client/usage-batches";
    /// <summary>
    /// Upper bound in bytes on the serialized usage body; heartbeats use a fixed 8192-byte cap
    /// instead.
    /// </summary>
    public const int UsageBodyLimit = 65_536;
    /// <summary>
    /// Shared by all serializers, so every DateTimeOffset in the anonymous payloads goes through
    /// the converter below.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new UtcMicrosecondsConverter() }
    };

    private sealed class UtcMicrosecondsConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Reading accepts whatever ISO 8601 form the reader parses, so it is looser than the fixed
        /// format Write produces.
        /// </summary>
        public override DateTimeOffset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) => reader.GetDateTimeOffset();

        public override void Write(
            Utf8JsonWriter writer,
            DateTimeOffset value,
            JsonSerializerOptions options)
        {
            // A tick is 100 ns, so truncation drops the last digit: 12:00:00.1234567+02:00 is
            // written as 10:00:00.123456Z.
            var normalized = MicrosecondUtc(value);
            writer.WriteStringValue(normalized.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'",
                System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static byte[] SerializeHeartbeat(ObservationHeartbeat heartbeat)
    {
        // Schema-1 rules: a non-empty id, a defined state, a grant time present exactly when
        // consent is enabled, and a grant no later than the send time, compared at full tick
        // precision.
        ValidateVersions(heartbeat.Versions);
        if (heartbeat.HeartbeatId == Guid.Empty
            || !Enum.IsDefined(heartbeat.RecognitionState)
            || heartbeat.Consent.Enabled && heartbeat.Consent.GrantedAtUtc is null
            || (!heartbeat.Consent.Enabled && heartbeat.Consent.GrantedAtUtc is not null)
            || (heartbeat.Consent.GrantedAtUtc is { } granted
                && granted > heartbeat.ClientSentAtUtc))
        {
            throw new ArgumentException("invalid_heartbeat");
        }
        // Property names are emitted exactly as spelled here, because no naming policy is set in
        // Options.
        var value = new
        {
            schema_version = 1,
            heartbeat_id = heartbeat.HeartbeatId,
            client_sent_at_utc = heartbeat.ClientSentAtUtc,
            client_version = heartbeat.Versions.ClientVersion,
            model_version = heartbeat.Versions.ModelVersion,
            model_package_id = heartbeat.Versions.ModelPackageId,
            price_revision = heartbeat.Versions.PriceRevision,
            recognition_state = heartbeat.RecognitionState switch
            {
                ObservationRecognitionState.Running => "running",
                ObservationRecognitionState.Paused => "paused",
                _ => "not_running"
            },
            statistics_consent = new
            {
                enabled = heartbeat.Consent.Enabled,
                policy_version = heartbeat.Consent.Enabled ? PolicyVersion : null,
                granted_at_utc = heartbeat.Consent.GrantedAtUtc
            }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        // Rejects rather than truncates when the encoded body exceeds 8192 bytes.
        if (bytes.Length > 8192) throw new ArgumentException("heartbeat_too_large");
        return bytes;
    }

    public static byte[] SerializeHeartbeatV2(ObservationHeartbeat heartbeat)
    {
        ValidateVersions(heartbeat.Versions);
        // A null policy gets its own error code; otherwise the policy is validated and its
        // timestamps rounded up before any comparison.
        var policy = NormalizeStatisticsPolicy(
            heartbeat.StatisticsPolicy ?? throw new ArgumentException("missing_statistics_policy"));
        // Both sides are compared at wire precision: an effective time at 5 ticks past a second
        // rounds up to 10, a send time at 9 ticks truncates to 0, so the heartbeat is rejected
        // although the raw effective time came first.
        if (heartbeat.HeartbeatId == Guid.Empty
            || !Enum.IsDefined(heartbeat.RecognitionState)
            || policy.EffectiveFromUtc > MicrosecondUtc(heartbeat.ClientSentAtUtc))
        {
            throw new ArgumentException("invalid_heartbeat");
        }
        var value = new
        {
            schema_version = 2,
            heartbeat_id = heartbeat.HeartbeatId,
            client_sent_at_utc = heartbeat.ClientSentAtUtc,
            client_version = heartbeat.Versions.ClientVersion,
            model_version = heartbeat.Versions.ModelVersion,
            model_package_id = heartbeat.Versions.ModelPackageId,
            price_revision = heartbeat.Versions.PriceRevision,
            recognition_state = heartbeat.RecognitionState switch
            {
                ObservationRecognitionState.Running => "running",
                ObservationRecognitionState.Paused => "paused",
                _ => "not_running"
            },
            observation_statistics_policy = new
            {
                enabled = policy.Enabled,
                source = policy.Source switch
                {
                    ObservationStatisticsSource.ProductDefault => "product_default",
                    ObservationStatisticsSource.UserOptIn => "user_opt_in",
                    _ => "user_opt_out"
                },
                policy_version = StatisticsPolicyVersion,
                effective_from_utc = policy.EffectiveFromUtc,
                consent_granted_at_utc = policy.ConsentGrantedAtUtc
            }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        if (bytes.Length > 8192) throw new ArgumentException("heartbeat_too_large");
        return bytes;
    }

    /// <summary>
    /// Source must be a defined value; UserOptIn needs a grant time no later than the effective
    /// time, and every other source must have no grant time.
    /// </summary>
    public static void ValidateStatisticsPolicy(ObservationStatisticsPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (!Enum.IsDefined(policy.Source)
            || policy.Source == ObservationStatisticsSource.UserOptIn
                && (policy.ConsentGrantedAtUtc is null
                    || policy.ConsentGrantedAtUtc > policy.EffectiveFromUtc)
            || policy.Source != ObservationStatisticsSource.UserOptIn
                && policy.ConsentGrantedAtUtc is not null)
        {
            throw new ArgumentException("invalid_statistics_policy");
        }
    }

    /// <summary>
    /// Returns a modified copy made by the with expression, leaving the caller's record unchanged.
    /// </summary>
    internal static ObservationStatisticsPolicy NormalizeStatisticsPolicy(
        ObservationStatisticsPolicy policy)
    {
        ValidateStatisticsPolicy(policy);
        // Rounding up lands each value on a microsecond boundary, so the truncating converter
        // writes it unchanged; because rounding is monotonic, a grant that was not after the
        // effective time still is not.
        return policy with
        {
            EffectiveFromUtc = CeilingMicrosecondUtc(policy.EffectiveFromUtc),
            ConsentGrantedAtUtc = policy.ConsentGrantedAtUtc is { } granted
                ? CeilingMicrosecondUtc(granted)
                : null
        };
    }

    /// <summary>
    /// Floors to the microsecond and drops the offset: ticks ending in 37 become ticks ending in
    /// 30, at offset zero.
    /// </summary>
    internal static DateTimeOffset MicrosecondUtc(DateTimeOffset value)
    {
        var ticks = value.UtcDateTime.Ticks;
        return new DateTimeOffset(ticks - ticks % 10, TimeSpan.Zero);
    }

    private static DateTimeOffset CeilingMicrosecondUtc(DateTimeOffset value)
    {
        var ticks = value.UtcDateTime.Ticks;
        // Ticks ending in 3 get 7 added; ticks already ending in 0 get (10 - 0) % 10 = 0, so they
        // stay as they are.
        var adjustment = (10 - ticks % 10) % 10;
        // Guards against rounding past DateTimeOffset.MaxValue and reports it with the policy
        // error code, because normalization is the only caller.
        if (adjustment > DateTimeOffset.MaxValue.UtcDateTime.Ticks - ticks)
            throw new ArgumentException("invalid_statistics_policy");
        return new DateTimeOffset(ticks + adjustment, TimeSpan.Zero);
    }

    public static byte[] SerializeUsage(ObservationUsageBatch batch)
    {
        ValidateVersions(batch.Versions);
        // A batch needs non-empty ids, 1 to 60 intervals, a session start no later than
        // generation, and a session end, if set, lying between those two.
        if (batch.BatchId == Guid.Empty || batch.SessionId == Guid.Empty
            || batch.Intervals.Count is < 1 or > 60
            || batch.SessionStartedAtUtc > batch.GeneratedAtUtc
            || batch.SessionEndedAtUtc is { } sessionEnd
               && (sessionEnd < batch.SessionStartedAtUtc || sessionEnd > batch.GeneratedAtUtc))
        {
            throw new ArgumentException("invalid_batch");
        }
        long cumulativeTicks = 0;
        DateTimeOffset? previousEnd = null;
        var identifiers = new HashSet<Guid>();
        // Sorting by start lets each interval be checked only against the end of the one before
        // it.
        foreach (var interval in batch.Intervals.OrderBy(interval => interval.StartedAtUtc))
        {
            var ticks = (interval.EndedAtUtc - interval.StartedAtUtc).Ticks;
            // Each interval lasts 1 to 300 seconds (10,000,000 to 3,000,000,000 ticks), has a
            // unique non-empty id, and ends by both generation and session end; an interval may
            // start exactly where the previous one ends, but not before.
            if (interval.IntervalId == Guid.Empty
                || !identifiers.Add(interval.IntervalId)
                || ticks is < 10_000_000 or > 3_000_000_000
                || interval.StartedAtUtc < batch.SessionStartedAtUtc
                || previousEnd is { } prior && interval.StartedAtUtc < prior
                || interval.EndedAtUtc > batch.GeneratedAtUtc
                || batch.SessionEndedAtUtc is { } end && interval.EndedAtUtc > end)
                throw new ArgumentException("invalid_interval");
            cumulativeTicks += ticks;
            previousEnd = interval.EndedAtUtc;
        }
        // 36,000,000,000 ticks is one hour. Sixty intervals of five minutes would make five hours,
        // so this cap can bind even when every interval passes.
        if (cumulativeTicks > 36_000_000_000)
            throw new ArgumentException("batch_duration_too_large");
        // Intervals are re-sorted with the same key; OrderBy is stable, so the order matches the
        // one just validated.
        var value = new
        {
            schema_version = 1,
            batch_id = batch.BatchId,
            session_id = batch.SessionId,
            session_started_at_utc = batch.SessionStartedAtUtc,
            session_ended_at_utc = batch.SessionEndedAtUtc,
            generated_at_utc = batch.GeneratedAtUtc,
            client_version = batch.Versions.ClientVersion,
            model_version = batch.Versions.ModelVersion,
            model_package_id = batch.Versions.ModelPackageId,
            price_revision = batch.Versions.PriceRevision,
            intervals = batch.Intervals.OrderBy(interval => interval.StartedAtUtc)
                .Select(interval => new
                {
                    interval_id = interval.IntervalId,
                    started_at_utc = interval.StartedAtUtc,
                    ended_at_utc = interval.EndedAtUtc
                }).ToArray()
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        if (bytes.Length > UsageBodyLimit) throw new ArgumentException("usage_too_large");
        return bytes;
    }

    internal static void ValidateVersions(ObservationVersions versions)
    {
        ArgumentNullException.ThrowIfNull(versions);
        // The client version must be 5 to 80 characters of major.minor.patch without leading
        // zeros, with optional -prerelease and +build parts: "1.2.3" passes, while "01.2.3" and
        // "1.2" fail.
        if (versions.ClientVersion is not { Length: >= 5 and <= 80 } clientVersion
                || !System.Text.RegularExpressions.Regex.IsMatch(clientVersion,
                    @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?\z")
            || versions.ModelVersion is { } modelVersion
                && (modelVersion.Length is < 1 or > 120
                    || !System.Text.RegularExpressions.Regex.IsMatch(modelVersion,
                        @"\A[A-Za-z0-9][A-Za-z0-9._+-]*\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            || versions.ModelPackageId is { } package
                && (package.Length is < 1 or > 128
                    || !System.Text.RegularExpressions.Regex.IsMatch(package,
                        @"\A[A-Za-z0-9][A-Za-z0-9._-]*\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            || versions.PriceRevision is < 1
            || versions.ModelVersion is "unknown" or "0"
            || versions.ModelPackageId is "unknown" or "0")
        {
            throw new ArgumentException("invalid_observation_version");
        }
    }
}
