/*
 * Runs one recovery at a time after a capture target closes: it releases the closed capture and
 * then restarts recognition. CancelPending bumps a generation counter. A recovery already in
 * progress compares its saved generation and rechecks stillRequested after yielding and again
 * after the release, and stops before the next step if either changed.
 */
using System;
using System.Threading.Tasks;
namespace BrineVel.App;
internal sealed class CaptureRecoveryController
{
    private long _generation;
    internal bool IsRecovering { get; private set; }
    internal void CancelPending()
    {
        _generation++;
    }
    internal async Task RecoverAsync(
        bool targetClosed,
        Func<bool> stillRequested,
        Action releaseClosedCapture,
        Func<Task> restartRecognition)
    {
        if (!targetClosed || IsRecovering || !stillRequested())
        {
            return;
        }

        long generation = _generation;
        IsRecovering = true;
        try
        {
            // Yielding lets work already queued on the caller's context, such as a CancelPending
            // call, run before the release happens.
            await Task.Yield();
            if (
                generation != _generation
                || !stillRequested()
            )
            {
                return;
            }

            releaseClosedCapture();
            if (
                generation != _generation
                || !stillRequested()
            )
            {
                return;
            }

            await restartRecognition();
        }
        finally
        {
            // This is cleared on early return or exception too, so a failed attempt does not block
            // later recoveries.
            IsRecovering = false;
        }
    }
}
