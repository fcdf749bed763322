/*
 * Turns a stream of runtime snapshots into usage batches of timed intervals. Each Update call
 * compares the previous and current snapshot. When both are eligible and consented, and their
 * monotonic and wall-clock times agree, it extends or appends a pending in-memory segment. Flush
 * cuts segments of at least one second into intervals of at most five minutes. It packs those
 * intervals into batches of at most 60 intervals and 60 minutes, one version set per batch. Spans
 * merge only when previousTimestamp equals the now of the last call that recorded time.
 */
namespace BrineVel.ClientObservability;

internal sealed class UsageSessionAccumulator
{
    /// <summary>
    /// Interval limits in ticks: each reported interval lasts from 1 s to 5 min, and a batch holds
    /// at most 60 minutes.
    /// </summary>
    private const long MinimumIntervalTicks = TimeSpan.TicksPerSecond;
    private const long MaximumIntervalTicks = TimeSpan.TicksPerSecond * 5 * 60;
    private const long MaximumBatchTicks = TimeSpan.TicksPerMinute * 60;
    private readonly TimeProvider _time;
    private readonly TimeSpan _flushInterval;
    private Guid? _session;
    private DateTimeOffset _started;
    /// <summary>
    /// Monotonic TimeProvider timestamp of the session start or the last periodic flush.
    /// </summary>
    private long _lastFlush;
    /// <summary>
    /// End of the newest recorded span; a new span may not start before it, so recorded spans do
    /// not overlap.
    /// </summary>
    private DateTimeOffset? _watermark;
    /// <summary>
    /// The now of the last call that recorded time; if it matches the next previousTimestamp, the
    /// two spans are contiguous.
    /// </summary>
    private long? _lastAcceptedTimestamp;
    private readonly List<Segment> _segments = [];

    public UsageSessionAccumulator(TimeProvider time, TimeSpan flushInterval)
    {
        ArgumentNullException.ThrowIfNull(time);
        if (flushInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(flushInterval));
        _time = time;
        _flushInterval = flushInterval;
    }

    public IReadOnlyList<ObservationUsageBatch> Update(
        ObservationRuntime? previous,
        ObservationRuntime current,
        bool previouslyConsented,
        bool consented,
        long previousTimestamp,
        DateTimeOffset previousUtc,
        TimeSpan maxGap,
        long now,
        DateTimeOffset utc)
    {
        var result = new List<ObservationUsageBatch>();
        // Without consent or an account key, the session and its pending segments are dropped and
        // nothing is reported.
        if (!consented || current.AccountKey is null)
        {
            Reset();
            return result;
        }
        utc = MicrosecondUtc(utc);
        // A session starts on the first consented snapshot that is running or paused, and the
        // flush timer starts with it.
        if (current.RecognitionState != ObservationRecognitionState.NotRunning && _session is null)
        {
            _session = Guid.NewGuid();
            _started = utc;
            _lastFlush = now;
        }
        if (_session is null) return result;

        // A version change flushes the pending segments before any time is attributed to the new
        // versions.
        if (previous is not null && previous.Versions != current.Versions)
            result.AddRange(Flush(false, utc));

        var elapsed = _time.GetElapsedTime(previousTimestamp, now);
        var wall = utc - MicrosecondUtc(previousUtc);
        var contiguous = _lastAcceptedTimestamp == previousTimestamp;
        // Cleared before the checks, so a rejected span breaks contiguity for the next call.
        _lastAcceptedTimestamp = null;
        // Records the span only if all of these hold: both snapshots are eligible and consented
        // with the same versions, frames advanced, the gap is positive and within maxGap, and
        // wall-clock and monotonic elapsed times differ by at most 250 ms. For example, 2 s
        // elapsed against 2.3 s of wall time is rejected.
        if (previouslyConsented && previous is not null &&
            previous.Versions == current.Versions && Eligible(previous) && Eligible(current) &&
            current.CapturedFrames > previous.CapturedFrames && now > previousTimestamp &&
            elapsed > TimeSpan.Zero && elapsed <= maxGap && wall > TimeSpan.Zero &&
            (wall - elapsed).Duration() <= TimeSpan.FromMilliseconds(250))
        {
            var previousSegment = _segments.LastOrDefault();
            // The last segment is extended only if the previous span was accepted and that segment
            // ends within 250 ms of previousUtc; otherwise a new segment starts at previousUtc.
            var merge = contiguous && previousSegment is not null &&
                previousSegment.Versions == previous.Versions &&
                (previousSegment.End - MicrosecondUtc(previousUtc)).Duration() <= TimeSpan.FromMilliseconds(250);
            var baseTime = merge ? previousSegment!.End : MicrosecondUtc(previousUtc);
            // Spans keep microsecond precision and carry the sub-microsecond remainder into the
            // next merge: an elapsed 10,000,007 ticks plus a carried 5 gives 10,000,010 ticks
            // recorded and 2 carried.
            var ticks = elapsed.Ticks + (merge ? previousSegment!.FractionalTicks : 0);
            var rounded = ticks - ticks % 10;
            var fraction = ticks % 10;
            // Rejects spans that start before the session or before the watermark, and spans whose
            // end would pass DateTimeOffset.MaxValue.
            if (baseTime >= _started && (_watermark is null || baseTime >= _watermark.Value) &&
                rounded <= DateTimeOffset.MaxValue.UtcDateTime.Ticks - baseTime.UtcDateTime.Ticks)
            {
                var end = baseTime.AddTicks(rounded);
                if (merge) _segments[^1] = previousSegment! with { End = end, FractionalTicks = fraction };
                else _segments.Add(new Segment(previous.Versions, baseTime, end, fraction));
                _watermark = end;
                _lastAcceptedTimestamp = now;
            }
        }

        // When recognition stops, all pending segments are flushed and the session ends.
        if (current.RecognitionState == ObservationRecognitionState.NotRunning)
        {
            result.AddRange(Flush(true, utc));
            _session = null;
            return result;
        }
        // Flushes on the monotonic flush interval, or early once more than 120 segments are
        // pending.
        if (_time.GetElapsedTime(_lastFlush, now) >= _flushInterval || _segments.Count > 120)
        {
            result.AddRange(Flush(false, utc));
            _lastFlush = now;
        }
        return result;
    }

    private static bool Eligible(ObservationRuntime state) =>
        state.RecognitionRunning && state.TargetValid && !state.Suspended;

    private IReadOnlyList<ObservationUsageBatch> Flush(bool ended, DateTimeOffset utc)
    {
        // Segments shorter than one second are never reported, and a final flush discards them.
        var candidates = _segments.Where(segment => segment.DurationTicks >= MinimumIntervalTicks).ToList();
        Segment? retained = null;
        // On an interim flush, a short last segment is kept so a later merge can grow it past one
        // second.
        if (!ended)
        {
            var last = _segments.LastOrDefault();
            if (last?.DurationTicks < MinimumIntervalTicks) retained = last;
        }
        _segments.Clear();
        if (!ended)
        {
            var last = candidates.LastOrDefault();
            if (last is not null)
            {
                // The last second of the final candidate is held back as a tail for later merges.
                // A 4 s segment reports 3 s and keeps 1 s together with its carried fraction; a
                // segment of 1 to 2 s is held whole.
                if (last.DurationTicks >= 2 * MinimumIntervalTicks)
                {
                    candidates[^1] = last with { End = last.End.AddTicks(-MinimumIntervalTicks), FractionalTicks = 0 };
                    _segments.Add(last with { Start = last.End.AddTicks(-MinimumIntervalTicks) });
                }
                else
                {
                    candidates.RemoveAt(candidates.Count - 1);
                    _segments.Add(last);
                }
            }
        }
        if (retained is not null) _segments.Add(retained);

        var result = new List<ObservationUsageBatch>();
        var current = new List<ObservationInterval>();
        ObservationVersions? currentVersions = null;
        long currentTicks = 0;
        // The batch time is the flush time, but no earlier than the session start or the end of
        // the last reported interval.
        var generated = MicrosecondUtc(utc < _started ? _started : utc);
        var final = candidates.LastOrDefault();
        if (final is not null && generated < final.End) generated = final.End;

        foreach (var segment in candidates)
        {
            var cursor = segment.Start;
            while ((segment.End - cursor).Ticks >= MinimumIntervalTicks)
            {
                var remaining = (segment.End - cursor).Ticks;
                var ticks = Math.Min(remaining, MaximumIntervalTicks);
                // Shortens the cut so the remainder is at least one second: 300.5 s of remaining
                // time becomes 299.5 s plus 1 s rather than 300 s plus 0.5 s.
                if (remaining > ticks && remaining - ticks < MinimumIntervalTicks)
                    ticks = remaining - MinimumIntervalTicks;
                // A batch closes when versions change, when it already holds 60 intervals, or when
                // this interval would take it past 60 minutes.
                if (current.Count > 0 && (currentVersions != segment.Versions ||
                    current.Count >= 60 || currentTicks + ticks > MaximumBatchTicks))
                {
                    result.Add(Batch(currentVersions!, current, generated));
                    current = [];
                    currentTicks = 0;
                }
                currentVersions = segment.Versions;
                var end = cursor.AddTicks(ticks);
                current.Add(new ObservationInterval(Guid.NewGuid(), cursor, end));
                currentTicks += ticks;
                cursor = end;
            }
        }
        if (current.Count > 0) result.Add(Batch(currentVersions!, current, generated));
        // Only the last batch of an ending session carries the end time; if nothing is reported,
        // no end time is sent.
        if (ended && result.Count > 0)
            result[^1] = result[^1] with { SessionEndedAtUtc = generated };
        return result;
    }

    /// <summary>
    /// Each batch gets a fresh id and shares the session id and start; this is called only while a
    /// session is active.
    /// </summary>
    private ObservationUsageBatch Batch(ObservationVersions versions, List<ObservationInterval> intervals, DateTimeOffset generated) =>
        new(Guid.NewGuid(), _session!.Value, _started, null, generated, versions, intervals.AsReadOnly());

    /// <summary>
    /// Truncates to a UTC microsecond by dropping the last tick digit, so 1,234,567 ticks becomes
    /// 1,234,560.
    /// </summary>
    private static DateTimeOffset MicrosecondUtc(DateTimeOffset value)
    {
        var ticks = value.UtcDateTime.Ticks;
        return new DateTimeOffset(ticks - ticks % 10, TimeSpan.Zero);
    }

    /// <summary>
    /// Drops the session and pending segments without reporting them.
    /// </summary>
    public void Reset()
    {
        _session = null;
        _segments.Clear();
        _lastAcceptedTimestamp = null;
    }

    /// <summary>
    /// FractionalTicks holds the 0 to 9 sub-microsecond ticks left over from rounding the segment's
    /// end.
    /// </summary>
    private sealed record Segment(
        ObservationVersions Versions,
        DateTimeOffset Start,
        DateTimeOffset End,
        long FractionalTicks = 0)
    {
        public long DurationTicks => (End - Start).Ticks;
    }
}
