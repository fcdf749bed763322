namespace BrineVel.App;

/// <summary>
/// Colour of a status line: Idle is neutral, the others are green, amber and red.
/// </summary>
internal enum UiStatusTone
{
    Idle,
    Success,
    Warning,
    Error
}
