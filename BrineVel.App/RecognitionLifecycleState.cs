namespace BrineVel.App;

/// <summary>
/// Where the recognition pane stands; Stopped is the default, shown as closed.
/// </summary>
internal enum RecognitionLifecycleState
{
    Stopped,
    Starting,
    WaitingForGame,
    ValidatingModel,
    Running,
    Stopping,
    Error
}
