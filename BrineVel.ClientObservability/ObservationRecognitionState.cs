/*
 * Lists the recognition states: not running, running or paused.
 */
namespace BrineVel.ClientObservability;

public enum ObservationRecognitionState
{
    NotRunning,
    Running,
    Paused,
}
