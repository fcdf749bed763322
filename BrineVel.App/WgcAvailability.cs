namespace BrineVel.App;

/// <summary>Whether this Windows build offers Windows Graphics Capture.</summary>
internal static class WgcAvailability
{
    internal static bool IsSupported() => global::Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported();
}
