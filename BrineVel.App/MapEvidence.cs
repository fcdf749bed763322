/*
 * Debounces timed samples. MapEvidenceGate confirms a value only after two consecutive equal
 * samples. When a confirmed value goes missing, it keeps reporting that value with Holding set
 * until LossGrace has passed. Timestamps that run backwards, or gaps beyond maximumSampleGap,
 * reset the state.
 */
namespace BrineVel.App;

internal sealed record MapEvidence<T>(T? Value, bool Confirmed, bool Holding, DateTimeOffset EvidenceAt)
    where T : class;

internal sealed class MapEvidenceGate<T>
    where T : class
{
    internal static readonly TimeSpan LossGrace = TimeSpan.FromMilliseconds(450);
    internal MapEvidence<T>? Current { get; private set; }
    private readonly TimeSpan maximumSampleGap;
    private readonly bool resumeConfirmedPositive;
    private T? candidate;
    private int hits;
    private DateTimeOffset lastSampleAt;
    private DateTimeOffset? missingSince;

    public MapEvidenceGate(TimeSpan maximumSampleGap, bool resumeConfirmedPositive = false)
    {
        this.maximumSampleGap = maximumSampleGap;
        this.resumeConfirmedPositive = resumeConfirmedPositive;
    }

    internal MapEvidence<T>? Observe(T? value, DateTimeOffset at)
    {
        // With resumeConfirmedPositive, a long gap is tolerated only while a confirmed value is
        // present and not already missing, and the new sample is non-null.
        if (lastSampleAt != default
            && (at < lastSampleAt || at - lastSampleAt > maximumSampleGap
                && (!resumeConfirmedPositive || Current is not { Confirmed: true } || missingSince.HasValue || value is null)))
            Reset();
        // A repeated timestamp returns the current state without counting a hit.
        if (at == lastSampleAt) return Current;
        if (missingSince is { } absentSince && at - absentSince >= LossGrace) Reset();
        lastSampleAt = at;
        if (value is null)
        {
            if (Current is not { Confirmed: true })
            {
                candidate = null; hits = 0; return Current = null;
            }
            missingSince ??= at;
            var held = Current with { Holding = true };
            Current = held;
            return held;
        }
        if (!EqualityComparer<T>.Default.Equals(candidate, value)) { candidate = value; hits = 0; }
        // Hits cap at 2. Samples A, A confirm on the second; A, B restarts at one hit,
        // unconfirmed.
        hits = Math.Min(2, hits + 1);
        missingSince = null;
        return Current = new MapEvidence<T>(value, hits >= 2, false, at);
    }

    internal void Reset()
    {
        candidate = null; hits = 0; lastSampleAt = default; missingSince = null; Current = null;
    }
}
