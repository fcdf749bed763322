using BrineVel.Core;

namespace BrineVel.App.MapTracking;

/// <summary>
/// What a presented result belongs to: the session generation, the window bounds and DPI, and the
/// capture geometry revision. Any change makes earlier results stale.
/// </summary>
internal readonly record struct MapCaptureIdentity(long Generation, WindowRect Bounds, uint Dpi, long GeometryRevision);
