namespace BrineVel.App;

/// <summary>
/// Steps of model preparation after sign-in; Checking, RestoringLocal and Downloading are busy.
/// </summary>
internal enum ModelPreparationState
{
    Idle,
    Checking,
    RestoringLocal,
    Downloading,
    Ready,
    Failed,
    ConfigurationMissing
}
