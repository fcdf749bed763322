/*
 * Describes the windows a filter can capture, the status a running filter reports, and the
 * interface a filter runtime implements. Callers list targets, start the runtime on one target in
 * Preview or Overlay mode, push parameter and enable changes while it runs, and receive
 * StatusChanged events.
 */
namespace BrineVel.Filters;

public sealed record CaptureTarget(
    IntPtr Handle,
    string Title,
    string ProcessName,
    int ProcessId = 0,
    bool IsMinimized = false)
{
    /// <summary>
    /// For Title "Map" and ProcessName "a.exe" this gives "Map（a.exe）". A minimized window adds " ·
    /// 已最小化". A blank process name shows only the title.
    /// </summary>
    public string DisplayName => (string.IsNullOrWhiteSpace(ProcessName) ? Title : $"{Title}（{ProcessName}）") + (IsMinimized ? " · 已最小化" : "");

    public bool IsDeltaForceGame
    {
        get
        {
            // Drops any directory and extension, so a full path like "...\DeltaForce.exe" still
            // matches. Matching ignores case.
            var name = Path.GetFileNameWithoutExtension(ProcessName);
            return name.Equals("DeltaForceClient", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("DeltaForceClient-Win64-Shipping", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("DeltaForce-Win64-Shipping", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("DeltaForce", StringComparison.OrdinalIgnoreCase);
        }
    }
}

public enum FilterDisplayMode
{
    Preview,
    Overlay
}

public sealed record FilterRuntimeStatus(
    bool IsRunning,
    bool FilterEnabled,
    long PresentedFrames,
    double FramesPerSecond,
    double LatestFrameAgeMilliseconds,
    double AverageProcessMilliseconds,
    int Width,
    int Height,
    string? Message = null,
    double CaptureFramesPerSecond = 0,
    double DisplayRefreshRate = 0,
    bool IsOutputVisible = false);

public interface IFilterRuntime : IDisposable
{
    event Action<FilterRuntimeStatus>? StatusChanged;

    bool IsRunning { get; }

    IReadOnlyList<CaptureTarget> GetTargets();

    void Start(CaptureTarget target, FilterDisplayMode displayMode);

    /// <summary>
    /// This default checks cancellation once, calls the synchronous Start, and returns an already
    /// completed task.
    /// </summary>
    Task StartAsync(CaptureTarget target, FilterDisplayMode displayMode, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Start(target, displayMode);
        return Task.CompletedTask;
    }

    void Stop();

    void UpdateParameters(FilterParameters parameters);

    void SetEnabled(bool enabled);
}
