using System.Text.Json;
using BrineVel.Auth;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// Prepares the recognition model after sign-in: restores the stored package the server still
/// names, or discovers, downloads, verifies and activates the current one through
/// <see cref="SecureModelRuntime"/>. The runtime activation gate of the profile (production or
/// test) decides configuration, descriptor and package; without the signed trust configuration
/// beside the program nothing is prepared.
/// </summary>
internal sealed class ModelPreparationCoordinator : IDisposable
{
    private static readonly ModelAuthorizationSnapshot NoModel = new(false, false, false, false, DateTimeOffset.MinValue, null!);
    private readonly AppAccountRuntime _account;
    private readonly Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<IDisposable>> _sessionFactory;
    private readonly SecureModelRuntime? _runtime;
    private readonly CurrentModelUpdateCoordinator? _updates;
    private int _running;

    /// <param name="sessionFactory">Builds the recognizer from the unlocked bundle; the bundle is zeroed after it returns.</param>
    public ModelPreparationCoordinator(
        AppAccountRuntime account,
        ClientRuntimeProfile profile,
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<IDisposable>> sessionFactory,
        string? trustPath = null)
    {
        _account = account;
        _sessionFactory = sessionFactory;
        var trust = ReadTrust(trustPath ?? Path.Combine(AppContext.BaseDirectory, "model-trust.json"));
        if (trust is null) return;
        var (configuration, packageKeys, licenseKeys) = trust.Value;
        var endpoints = ProductAccountApi.BackendModelDeliveryEndpoints;
        var configured = profile.IsTestProfile
            ? TestRuntimeActivationGate.IsConfigurationAllowed(true, profile.ProfileName, profile.AccountServiceOrigin,
                profile.ClientVersion, endpoints, configuration, packageKeys, licenseKeys)
            : ProductionRuntimeActivationGate.IsConfigurationAllowed(false, profile.ProfileName, profile.AccountServiceOrigin,
                profile.ClientVersion, endpoints, configuration, packageKeys, licenseKeys);
        if (!configured) return;

        Func<ModelPackageDescriptor, bool> descriptorAllowed = profile.IsTestProfile
            ? descriptor => TestRuntimeActivationGate.IsDescriptorAllowed(descriptor, configuration.TestRuntimeApproval)
            : descriptor => ProductionRuntimeActivationGate.IsDescriptorAllowed(descriptor, configuration.ProductionRuntimeApproval!);
        Func<VerifiedEncryptedPackage, bool> packageAllowed = profile.IsTestProfile
            ? package => TestRuntimeActivationGate.IsPackageAllowed(package, configuration.TestRuntimeApproval)
            : package => ProductionRuntimeActivationGate.IsPackageAllowed(package, configuration.ProductionRuntimeApproval!);
        var root = Path.Combine(profile.LocalRoot, "models");
        _runtime = new SecureModelRuntime(account.Session, new DeviceKeyService(),
            new DpapiLicenseStore(Path.Combine(root, "licenses")), new EncryptedModelActivationStore(Path.Combine(root, "activation")),
            new EncryptedModelPackageVerifier(packageKeys, profile.ClientVersion), new LicenseCapsuleVerifier(licenseKeys),
            profile.ClientVersion, packageAdmission: packageAllowed);
        _updates = new CurrentModelUpdateCoordinator(account.Session, new EncryptedModelDownloadStore(root), descriptorAllowed);
        _runtime.Changed += RuntimeChanged;
    }

    public ModelPreparationSnapshot Snapshot { get; private set; } = ModelPreparationSnapshot.Idle;

    public event EventHandler<ModelPreparationSnapshot>? Changed;

    /// <summary>The recognizer of the active model; null until one is ready and after it is invalidated.</summary>
    public IDisposable? Current { get; private set; }

    /// <summary>For <see cref="RecognitionAuthorizer"/>: the licence and session state of the active model.</summary>
    public ModelAuthorizationSnapshot ModelState => _runtime?.State ?? NoModel;

    /// <summary>
    /// Returns true when a model is ready. Only one preparation runs at a time; a second call returns
    /// at once. Failures are published as the snapshot's error code, not thrown.
    /// </summary>
    public async Task<bool> PrepareAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _running, 1) != 0) return Snapshot.IsReady;
        try
        {
            // The account is checked before anything local or remote is touched.
            var identity = _account.Session.Snapshot;
            if (!identity.IsAuthenticated)
            {
                Publish(new(ModelPreparationState.Idle, identity.Profile is null ? "login_required" : "entitlement_required"));
                return false;
            }
            if (_runtime is null || _updates is null)
            {
                Publish(new(ModelPreparationState.ConfigurationMissing, "model_configuration_missing"));
                return false;
            }

            Publish(new(ModelPreparationState.Checking));
            var result = await _updates.CheckAndActivateAsync<IDisposable>(
                async (descriptor, token) =>
                {
                    Publish(new(ModelPreparationState.RestoringLocal));
                    var stored = await _runtime.TryActivateStoredPackageAsync(descriptor, _sessionFactory, token).ConfigureAwait(false);
                    if (stored is null) Publish(new(ModelPreparationState.Downloading));
                    return stored;
                },
                (path, token) => _runtime.ActivateCandidateAsync(path, _sessionFactory, token),
                cancellationToken: cancellationToken).ConfigureAwait(false);
            Current = result.Session;
            _account.SetLoadedModel(result.Session, result.Descriptor);
            Publish(new(ModelPreparationState.Ready, null, result.Source));
            return true;
        }
        catch (Exception exception)
        {
            var code = exception switch
            {
                ProductAccountException account => account.Code,
                OperationCanceledException => "cancelled",
                HttpRequestException => "network_or_tls_failed",
                _ => "model_preparation_failed",
            };
            // A model that is still loaded keeps working; only the update is reported as failed.
            var stillReady = Current is not null && ModelState.SessionReady;
            Publish(stillReady ? Snapshot with { State = ModelPreparationState.Ready, ErrorCode = code } : new(ModelPreparationState.Failed, code));
            return stillReady;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private void RuntimeChanged(object? sender, ModelAuthorizationSnapshot state)
    {
        // The runtime disposed the session (sign-out, device change or licence expiry).
        if (state.SessionReady) return;
        Current = null;
        _account.SetLoadedModel(null, null);
        if (Snapshot.IsReady) Publish(ModelPreparationSnapshot.Idle);
    }

    private void Publish(ModelPreparationSnapshot snapshot)
    {
        Snapshot = snapshot;
        Changed?.Invoke(this, snapshot);
    }

    /// <summary>The trust file and its base64 keys; null when missing or unreadable.</summary>
    private static (ModelTrustConfiguration, Dictionary<string, byte[]>, Dictionary<string, byte[]>)? ReadTrust(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var trust = JsonSerializer.Deserialize<ModelTrustConfiguration>(File.ReadAllBytes(path));
            if (trust is null) return null;
            return (trust,
                trust.PackageSigningKeys.ToDictionary(pair => pair.Key, pair => Convert.FromBase64String(pair.Value), StringComparer.Ordinal),
                trust.LicenseSigningKeys.ToDictionary(pair => pair.Key, pair => Convert.FromBase64String(pair.Value), StringComparer.Ordinal));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_runtime is null) return;
        _runtime.Changed -= RuntimeChanged;
        _runtime.Dispose();
    }
}
