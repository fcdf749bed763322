namespace BrineVel.GameOptimization.Windows;

/// <summary>
/// Background applications are changed by the optimization helper; the view only needs the
/// service to be present.
/// </summary>
public sealed class WindowsBackgroundApplicationService : IBackgroundApplicationService
{
}
