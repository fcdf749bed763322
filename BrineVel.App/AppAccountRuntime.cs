using BrineVel.Auth;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>The model the running recognizer was built from, as client observation reports it.</summary>
internal sealed record LoadedObservationModel(string Version, string PackageId);

/// <summary>
/// The app's one account session: production, or the staging origin a test profile names, with the
/// DPAPI token and pending-logout stores and the installation id under the profile's local root.
/// </summary>
internal sealed class AppAccountRuntime
{
    /// <summary>Version of the account and device agreement the registration box confirms.</summary>
    internal const string AgreementVersion = "1";

    private readonly DeviceKeyService _deviceKey;
    private readonly object _modelGate = new();
    private (object Recognizer, LoadedObservationModel Model)? _loadedModel;

    public AppAccountRuntime(ClientRuntimeProfile profile)
        : this(CreateSession(profile), new DeviceKeyService())
    {
    }

    internal AppAccountRuntime(ProductAccountSession session, DeviceKeyService deviceKey)
    {
        Session = session;
        _deviceKey = deviceKey;
        // A security change drops the recorded model, so nothing is reported for a recognizer the
        // old account or device unlocked.
        Session.SecurityContextInvalidated += (_, _) => SetLoadedModel(null, null);
    }

    public ProductAccountSession Session { get; }

    public event EventHandler<ProductSessionSnapshot>? AccountChanged
    {
        add => Session.Changed += value;
        remove => Session.Changed -= value;
    }

    public event EventHandler? SecurityContextInvalidated
    {
        add => Session.SecurityContextInvalidated += value;
        remove => Session.SecurityContextInvalidated -= value;
    }

    private static ProductAccountSession CreateSession(ClientRuntimeProfile profile)
    {
        var accountRoot = Path.Combine(profile.LocalRoot, "account");
        var api = profile.IsTestProfile
            ? ProductAccountApi.CreateForStaging(profile.AccountServiceOrigin, ProductAccountApi.BackendModelDeliveryEndpoints)
            : ProductAccountApi.CreateProduction();
        return new ProductAccountSession(api, new DpapiAccountTokenStore(accountRoot),
            new InstallationIdentity(accountRoot).GetOrCreate(), profile.ClientVersion,
            pendingLogoutStore: new DpapiPendingLogoutStore(accountRoot));
    }

    /// <summary>Creates the device key ahead of the first device registration; slow, so run off the UI thread.</summary>
    public void PrepareDeviceIdentity() => _deviceKey.GetOrCreatePublicIdentity();

    public async Task<IReadOnlyList<ProductDevice>> GetDevicesAsync(CancellationToken cancellationToken = default)
        => await Session.GetDevicesAsync(cancellationToken).ConfigureAwait(false);

    public Task LoginAsync(string username, string password) => Session.LoginAsync(username, password);

    public Task RegisterAsync(string username, string password) => Session.RegisterAsync(username, password, AgreementVersion);

    public Task UnbindDeviceAsync(string deviceId) => Session.UnbindDeviceAsync(deviceId);

    public Task LogoutAsync() => Session.LogoutAsync();

    /// <summary>Records which recognizer the model preparation built and from which package; null clears it.</summary>
    internal void SetLoadedModel(object? recognizer, ModelPackageDescriptor? descriptor)
    {
        lock (_modelGate)
            _loadedModel = recognizer is null || descriptor is null
                ? null
                : (recognizer, new LoadedObservationModel(descriptor.ModelVersion, descriptor.PackageId));
    }

    /// <summary>The model of exactly this recognizer instance; null for any other or none.</summary>
    public LoadedObservationModel? GetLoadedObservationModel(object? recognizer)
    {
        lock (_modelGate)
            return recognizer is not null && _loadedModel is { } loaded && ReferenceEquals(loaded.Recognizer, recognizer)
                ? loaded.Model
                : null;
    }
}
