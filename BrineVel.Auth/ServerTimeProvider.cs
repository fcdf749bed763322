/*
 * Gives wall-clock time corrected by server readings, while timestamps, frequency and timers come
 * straight from the wrapped clock. TrySynchronize turns a server time and local request and
 * response timestamps into lower and upper bounds anchored at the response timestamp. GetUtcNow
 * projects the upper bound forward by local elapsed time. Both methods share this state under one
 * lock.
 */
namespace BrineVel.Auth;

internal sealed class ServerTimeProvider : TimeProvider
{
    private static readonly TimeSpan MaxRoundTrip = TimeSpan.FromMinutes(2), ClockTolerance = TimeSpan.FromSeconds(5);
    private TimeProvider _elapsedClock; private readonly object _gate; private DateTimeOffset? _upperBound; private DateTimeOffset? _lowerBound; private long _anchorTimestamp;
    private DateTimeOffset? _lastReturned;
    public ServerTimeProvider(TimeProvider elapsedClock) { _elapsedClock = elapsedClock; _gate = new(); }
    internal event EventHandler? Synchronized;
    public bool TrySynchronize(DateTimeOffset serverTime, long requestStarted, long headersReceived)
    {
        var elapsed = _elapsedClock.GetElapsedTime(requestStarted, headersReceived);
        if (elapsed < TimeSpan.Zero || elapsed > MaxRoundTrip) return false;
        var observed = serverTime.ToUniversalTime(); var latest = observed + elapsed + TimeSpan.FromSeconds(1);
        lock (_gate)
        {
            if (_upperBound is not null)
            {
                // The previous lower bound is advanced to this response. A reading whose upper end
                // falls more than 5 s below it is refused, and one that is only slightly behind is
                // raised to meet it.
                var minObserved = _lowerBound!.Value + _elapsedClock.GetElapsedTime(_anchorTimestamp, headersReceived);
                if (latest < minObserved - ClockTolerance) return false;
                if (observed < minObserved) observed = minObserved;
                if (latest < observed) latest = observed;
            }
            // A response older than the current anchor is still accepted, but it neither
            // overwrites the newer bounds nor raises Synchronized.
            if (_upperBound is not null && headersReceived < _anchorTimestamp) return true;
            _upperBound = latest; _lowerBound = observed; _anchorTimestamp = headersReceived;
        }
        Synchronized?.Invoke(this, EventArgs.Empty); return true;
    }
    /// <summary>
    /// Before any sync this passes the wrapped clock through. Afterwards, an upper bound of T+1.3 s
    /// plus 10 s elapsed gives T+11.3 s, and the result is never below the last value returned,
    /// even after a lower re-sync.
    /// </summary>
    public override DateTimeOffset GetUtcNow() { lock (_gate) { var observed = _upperBound is null ? _elapsedClock.GetUtcNow() : _upperBound.Value + _elapsedClock.GetElapsedTime(_anchorTimestamp, _elapsedClock.GetTimestamp()); if (_upperBound is null) return observed; if (_lastReturned is DateTimeOffset last && observed < last) observed = last; _lastReturned = observed; return observed; } }
    public override long GetTimestamp() => _elapsedClock.GetTimestamp();
    public override long TimestampFrequency => _elapsedClock.TimestampFrequency;
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) => _elapsedClock.CreateTimer(callback, state, dueTime, period);
}
