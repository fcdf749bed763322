using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace BrineVel.Filters.Windows;

/// <summary>
/// The Windows 11 capture-session settings, through the 26100 projection. Callers check the OS
/// build and ApiInformation before each call.
/// </summary>
internal static class CaptureSessionOptions
{
    /// <summary>Asks the user (once per app) to allow capture without the yellow border.</summary>
    public static Task<AppCapabilityAccessStatus> RequestBorderlessAccessAsync(CancellationToken cancellationToken) =>
        GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask(cancellationToken);

    public static void SetBorderRequired(GraphicsCaptureSession session, bool required) =>
        session.IsBorderRequired = required;

    /// <summary>Requests the interval and returns the one the session actually applied.</summary>
    public static TimeSpan SetMinimumUpdateInterval(GraphicsCaptureSession session, TimeSpan interval)
    {
        session.MinUpdateInterval = interval;
        return session.MinUpdateInterval;
    }
}
