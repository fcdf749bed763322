/*
 * Turns snapshots of an observation service's counters into a recognition state each time the
 * caller samples. Each call compares the new snapshot with the one stored by the previous call and
 * that call's timestamp. Progress counts only when at most five seconds passed, frames rose, no
 * new failures appeared and the target is valid, active and not suspended. A missing session or
 * Reset clears the stored snapshot, so the following sample cannot report Running.
 */
using BrineVel.ClientObservability;

namespace BrineVel.App;

internal readonly record struct ClientObservationProgress(
    bool HasSession, bool RunningRequested, bool TargetValid, bool PageActive, bool Suspended,
    long CopiedFrames, long SuccessfulRecognitions, long CaptureFailures, long RecognitionFailures,
    bool RecognitionInProgress = false);

internal readonly record struct ClientObservationActivity(
    ObservationRecognitionState State, bool TargetValid, long CapturedFrames);

/// <summary>
/// Converts monotonic service counters into recognition states; sampling is driven by the caller,
/// so no background timer is needed.
/// </summary>
internal sealed class ClientObservationActivitySampler
{
    private readonly TimeProvider _time;
    private ClientObservationProgress? _previous;
    private long _previousTimestamp;
    /// <summary>
    /// Time of the last eligible sample whose success count rose; cleared whenever a sample is not
    /// eligible.
    /// </summary>
    private long? _lastSuccessTimestamp;

    public ClientObservationActivitySampler(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    internal ClientObservationActivity Sample(ClientObservationProgress current)
    {
        var timestamp = _time.GetTimestamp();
        if (!current.HasSession)
        {
            Reset();
            return new(ObservationRecognitionState.NotRunning, false, 0);
        }
        // Requires a previous snapshot with a session, more copied frames, no drop in successes
        // and unchanged failure counts, so any new capture or recognition failure breaks the
        // chain.
        var continuous = _previous is { HasSession: true } previous &&
                         current.CopiedFrames > previous.CopiedFrames &&
                         current.SuccessfulRecognitions >= previous.SuccessfulRecognitions &&
                         current.CaptureFailures == previous.CaptureFailures &&
                         current.RecognitionFailures == previous.RecognitionFailures;
        var elapsed = continuous ? _time.GetElapsedTime(_previousTimestamp, timestamp) : default;
        // Samples more than five seconds apart, or with no measurable gap, do not count as
        // continuous.
        continuous = continuous && elapsed > TimeSpan.Zero && elapsed <= TimeSpan.FromSeconds(5);
        var eligible = continuous && current.RunningRequested && current.TargetValid &&
                        current.PageActive && !current.Suspended;
        var completedRecognition = eligible && current.SuccessfulRecognitions > _previous!.Value.SuccessfulRecognitions;
        if (!eligible)
        {
            _lastSuccessTimestamp = null;
        }
        else if (completedRecognition)
        {
            _lastSuccessTimestamp = timestamp;
        }
        var recentSuccess = _lastSuccessTimestamp is { } last &&
                            _time.GetElapsedTime(last, timestamp) <= TimeSpan.FromSeconds(5);
        // Running when this sample completed a recognition, or when one is in progress and the
        // last success was at most five seconds ago; a success recorded at 10s keeps an
        // in-progress sample at 14s Running, but not one at 16s.
        var captureChain = eligible && (completedRecognition || (current.RecognitionInProgress && recentSuccess));
        // Stored even when paused, so the next sample compares against this one.
        _previous = current;
        _previousTimestamp = timestamp;
        return new(captureChain ? ObservationRecognitionState.Running
                                : ObservationRecognitionState.Paused,
                   current.TargetValid, current.CopiedFrames);
    }

    /// <summary>
    /// Clears history so the next sample has no predecessor; the old timestamp stays but is unread
    /// until a new snapshot is stored.
    /// </summary>
    internal void Reset()
    {
        _previous = null;
        _lastSuccessTimestamp = null;
    }
}
