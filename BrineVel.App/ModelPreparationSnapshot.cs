namespace BrineVel.App;

/// <summary>
/// One published preparation state. Ready with an ErrorCode means the current model still works
/// and only the server update failed; Source says where the ready model came from.
/// </summary>
internal sealed record ModelPreparationSnapshot(
    ModelPreparationState State,
    string? ErrorCode = null,
    ModelDeliverySource? Source = null)
{
    public static ModelPreparationSnapshot Idle { get; } = new(ModelPreparationState.Idle);

    public bool IsBusy => State is ModelPreparationState.Checking or ModelPreparationState.RestoringLocal
        or ModelPreparationState.Downloading;

    public bool IsReady => State == ModelPreparationState.Ready;
}
