/*
 * Runs startup by restoring the account through an injected delegate and then, if an injected
 * eligibility check passes, ensuring a device before asking the model coordinator to prepare
 * models. Callers can run both steps together or call the restore and preparation halves
 * separately.
 */
namespace BrineVel.App;

internal sealed class AccountModelStartupCoordinator
{
    private readonly Func<CancellationToken, Task> _restoreAccount;
    private readonly Func<bool> _isEligible;
    private readonly Func<CancellationToken, Task> _ensureDevice;
    private readonly ModelPreparationCoordinator _models;

    public AccountModelStartupCoordinator(
        Func<CancellationToken, Task> restoreAccount,
        Func<bool> isEligible,
        Func<CancellationToken, Task> ensureDevice,
        ModelPreparationCoordinator models)
    {
        _restoreAccount = restoreAccount;
        _isEligible = isEligible;
        _ensureDevice = ensureDevice;
        _models = models;
    }

    public async Task<bool> RestoreAndPrepareAsync(CancellationToken cancellationToken = default)
    {
        await _restoreAccount(cancellationToken);
        return await PrepareAfterAuthenticationAsync(cancellationToken);
    }

    public Task RestoreAccountAsync(CancellationToken cancellationToken = default)
    {
        return _restoreAccount(cancellationToken);
    }

    public async Task<bool> PrepareAfterAuthenticationAsync(CancellationToken cancellationToken = default)
    {
        // When ineligible, neither the device step nor model preparation runs, and false is
        // returned.
        if (!_isEligible())
        {
            return false;
        }

        await _ensureDevice(cancellationToken);
        // Runs only after the device step completes.
        return await _models.PrepareAsync(cancellationToken);
    }
}
