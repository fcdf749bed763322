/*
 * Declares capture lifecycle states and the single pixel format, Bgra8.
 */
namespace BrineVel.Core;

public enum CaptureState
{
    Idle,
    Selecting,
    Capturing,
    Paused,
    TargetMinimized,
    TargetClosed,
    DeviceLost,
    Faulted
}

public enum CapturePixelFormat
{
    Bgra8
}
