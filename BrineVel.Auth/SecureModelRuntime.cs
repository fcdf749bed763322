/*
 * Builds, publishes and expires one model session tied to the signed-in account and this device.
 * Each activation path enters a single async gate, resolves a verified encrypted package, and
 * builds a session through BuildSessionAsync: device key registration, license reuse or
 * acquisition, unlock, then the caller's factory. CommitSession swaps the session, package hash,
 * expiry timer and snapshot together under the state lock. A generation counter, bumped on
 * security invalidation and Dispose, makes a commit refuse sessions built before the bump. The
 * expiry timer and trusted-time resync both route into ExpireCurrentSession, which clears the
 * session and that package's cached license.
 */
using System.Security.Cryptography;

namespace BrineVel.Auth;

/// <summary>
/// 把账号登录、设备密钥、许可验证、CEK 解封和模型会话组合成一个高层安全状态机。
/// 模型生命周期不会改变账号登录结果；许可失败只会关闭模型，不会退出账号。
/// </summary>
public sealed class SecureModelRuntime : IDisposable
{
    /// <summary>
    /// Allows one activation, stored-package or rollback flow at a time; invalidation, expiry and
    /// resync paths never take it and coordinate through _stateLock instead.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the session, package hash, timer and snapshot so they always change together; it is
    /// held only for short swaps, never across awaits or session disposal.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly ProductAccountSession _account;
    private readonly DeviceKeyService _deviceKeyService;
    private readonly DpapiLicenseStore _licenseStore;
    private readonly EncryptedModelActivationStore _activationStore;
    private readonly EncryptedModelPackageVerifier _packageVerifier;
    private readonly LicenseCapsuleVerifier _licenseVerifier;
    private readonly string _clientVersion;
    /// <summary>
    /// Optional caller policy; a package it rejects fails with CryptographicException before any
    /// license or key work is done.
    /// </summary>
    private readonly Func<VerifiedEncryptedPackage, bool>? _packageAdmission;
    /// <summary>
    /// Defaults to the account's authorization clock; when it is a ServerTimeProvider, its
    /// Synchronized event re-checks expiry of the current session.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private IDisposable? _currentSession;
    private string? _currentPackageSha256;
    private ITimer? _expirationTimer;
    /// <summary>
    /// Captured before a build and compared again at commit; for example, a build captures 3, a
    /// logout raises it to 4, and the commit throws instead of publishing the session.
    /// </summary>
    private long _securityGeneration;
    /// <summary>
    /// Initial snapshot has all flags false, MinValue expiry and no package id, the same shape used
    /// whenever a session is cleared.
    /// </summary>
    private ModelAuthorizationSnapshot _state = new(
        false, false, false, false, DateTimeOffset.MinValue, null);
    private bool _disposed;

    public SecureModelRuntime(ProductAccountSession account, DeviceKeyService deviceKey,
        DpapiLicenseStore licenseStore, EncryptedModelActivationStore activationStore,
        EncryptedModelPackageVerifier packageVerifier, LicenseCapsuleVerifier licenseVerifier, string clientVersion,
        TimeProvider? timeProvider = null, Func<VerifiedEncryptedPackage, bool>? packageAdmission = null)
    {
        _account = account; _deviceKeyService = deviceKey; _licenseStore = licenseStore;
        _activationStore = activationStore; _packageVerifier = packageVerifier;
        _licenseVerifier = licenseVerifier; _clientVersion = clientVersion;
        _packageAdmission = packageAdmission;
        _timeProvider = timeProvider ?? account.AuthorizationTime;
        // Account invalidation therefore bumps the generation and drops the session together with
        // all cached licenses; Dispose removes both subscriptions.
        _account.SecurityContextInvalidated += OnSecurityContextInvalidated;
        if (_timeProvider is ServerTimeProvider trusted) trusted.Synchronized += OnTrustedTimeSynchronized;
    }

    /// <summary>
    /// Snapshots are replaced rather than mutated, so returning the reference under the lock gives
    /// a consistent view; expiry logic also compares snapshots by reference.
    /// </summary>
    public ModelAuthorizationSnapshot State
    {
        get
        {
            lock (_stateLock) return _state;
        }
    }
    public EncryptedActivationSnapshot ActivationState
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _activationStore.ReadState();
        }
    }
    public event EventHandler<ModelAuthorizationSnapshot>? Changed;
    /// <summary>
    /// Resolves the active package, falling back to last-known-good; it does not check licenses or
    /// build a session.
    /// </summary>
    public bool HasVerifiedActivePackage()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return ResolveActivationWithRecovery() is not null;
    }

    /// <summary>
    /// Builds a fresh session for the active or last-known-good package and commits it, replacing
    /// any current session; the generation is read only after the gate is held.
    /// </summary>
    public async Task<TSession> EnsureActiveSessionAsync<TSession>(
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<TSession>> sessionFactory,
        CancellationToken cancellationToken = default)
        where TSession : class, IDisposable
    {
        SessionBuild<TSession>? prepared = null;
        bool committed = false;
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var expectedGeneration = Interlocked.Read(ref _securityGeneration);
            var package = ResolveActivationWithRecovery() ?? throw new CryptographicException("没有已激活的密文模型包。");
            prepared = await BuildSessionAsync(package, sessionFactory, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            CommitSession(prepared.Session, new ModelAuthorizationSnapshot(
                true, true, true, true, prepared.LicenseExpiresAt, package.Manifest.PackageId),
                package.PackageSha256, expectedGeneration);
            committed = true;
            return prepared.Session;
        }
        finally
        {
            // Covers cancellation after the build and a rejected commit: the new session is
            // disposed here, while a committed session is owned by the runtime from then on.
            if (!committed) prepared?.Session.Dispose();
            _gate.Release();
        }
    }

    /// <summary>启动时激活与描述符匹配的本地密文模型包；没有匹配包时返回 null。</summary>
    public async Task<TSession?> TryActivateStoredPackageAsync<TSession>(ModelPackageDescriptor descriptor,
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<TSession>> sessionFactory,
        CancellationToken cancellationToken = default)
        where TSession : class, IDisposable
    {
        SessionBuild<TSession>? prepared = null;
        bool committed = false;
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(sessionFactory);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs the synchronous lookup and verification on the thread pool; the token only
            // prevents it from starting, it does not interrupt a running lookup.
            var package = await Task.Run(() =>
                _activationStore.ResolveMatching(descriptor, _packageVerifier), cancellationToken).ConfigureAwait(false);
            if (package is null) return null;
            // Admission is checked before the reuse test, so a rejected package is refused even
            // when a matching session is already live.
            if (_packageAdmission is not null && !_packageAdmission(package))
                throw new CryptographicException("本地密文模型包未通过当前批准策略。");
            object sync = _stateLock;
            lock (sync)
            {
                // Reuse needs the requested session type, a ready flag, a license not yet expired
                // by the runtime clock and the same package hash compared case-insensitively; any
                // mismatch builds and commits a replacement.
                if (_currentSession is TSession ready && _state.SessionReady
                    && _state.LicenseExpiresAt > _timeProvider.GetUtcNow()
                    && string.Equals(_currentPackageSha256, package.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    return ready;
            }

            // Read after the reuse check, so an invalidation raised after this point makes the
            // later commit throw.
            var expectedGeneration = Interlocked.Read(ref _securityGeneration);
            prepared = await BuildSessionAsync(package, sessionFactory, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            CommitSession(prepared.Session, new ModelAuthorizationSnapshot(
                true, true, true, true, prepared.LicenseExpiresAt, package.Manifest.PackageId),
                package.PackageSha256, expectedGeneration);
            committed = true;
            return prepared.Session;
        }
        finally { if (!committed) prepared?.Session.Dispose(); _gate.Release(); }
    }

    /// <summary>
    /// Passes the staged package to the activation store, whose callback builds the real session as
    /// its compatibility probe; that same session is what gets committed.
    /// </summary>
    public async Task<TSession> ActivateCandidateAsync<TSession>(string stagingPackageRoot,
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<TSession>> sessionFactory,
        CancellationToken cancellationToken = default)
        where TSession : class, IDisposable
    {
        SessionBuild<TSession>? prepared = null;
        bool committed = false;
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var expectedGeneration = Interlocked.Read(ref _securityGeneration);
            var result = await _activationStore.ActivateAsync(stagingPackageRoot, _packageVerifier, async (candidate, token) =>
            {
                prepared = await BuildSessionAsync(candidate, sessionFactory, token).ConfigureAwait(false);
                // Failing inside the callback makes the store's probe fail; the session is
                // disposed here and prepared is cleared so the finally block does not dispose it a
                // second time.
                if (Interlocked.Read(ref _securityGeneration) != expectedGeneration)
                {
                    prepared.Session.Dispose();
                    prepared = null;
                    throw new CryptographicException("账号、设备或许可安全上下文在候选会话构建期间已失效。");
                }
            }, cancellationToken).ConfigureAwait(false);
            // Reached when the store returns without having run the callback to completion.
            if (prepared is null) throw new InvalidOperationException("密文候选模型未完成兼容性探针。");
            CommitSession(prepared.Session, new ModelAuthorizationSnapshot(
                true, true, true, true, prepared.LicenseExpiresAt, result.Manifest.PackageId),
                result.PackageSha256, expectedGeneration);
            committed = true;
            return prepared.Session;
        }
        finally { if (!committed) prepared?.Session.Dispose(); _gate.Release(); }
    }

    /// <summary>
    /// Same flow as candidate activation, but the activation store chooses which package to restore
    /// and probes it through the callback.
    /// </summary>
    public async Task<TSession> RollbackAsync<TSession>(
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<TSession>> sessionFactory,
        CancellationToken cancellationToken = default)
        where TSession : class, IDisposable
    {
        SessionBuild<TSession>? prepared = null;
        bool committed = false;
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var expectedGeneration = Interlocked.Read(ref _securityGeneration);
            var restored = await _activationStore.RollbackAsync(_packageVerifier, async (candidate, token) =>
            {
                prepared = await BuildSessionAsync(candidate, sessionFactory, token).ConfigureAwait(false);
                // Same stale-generation handling as candidate activation, so the probe session
                // never outlives a failed callback.
                if (Interlocked.Read(ref _securityGeneration) != expectedGeneration)
                {
                    prepared.Session.Dispose();
                    prepared = null;
                    throw new CryptographicException("账号、设备或许可安全上下文在回滚会话构建期间已失效。");
                }
            }, cancellationToken).ConfigureAwait(false);
            if (prepared is null) throw new InvalidOperationException("密文 Previous/LKG 未完成兼容性探针。");
            CommitSession(prepared.Session, new ModelAuthorizationSnapshot(
                true, true, true, true, prepared.LicenseExpiresAt, restored.Manifest.PackageId),
                restored.PackageSha256, expectedGeneration);
            committed = true;
            return prepared.Session;
        }
        finally { if (!committed) prepared?.Session.Dispose(); _gate.Release(); }
    }

    private async Task<SessionBuild<TSession>> BuildSessionAsync<TSession>(
        VerifiedEncryptedPackage package,
        Func<VerifiedEncryptedPackage, DecryptedModelBundle, CancellationToken, Task<TSession>> sessionFactory,
        CancellationToken cancellationToken)
        where TSession : class, IDisposable
    {
        // Repeated here so every activation path, including rollback, applies the caller's policy.
        if (_packageAdmission is not null && !_packageAdmission(package))
            throw new CryptographicException("密文模型包未通过调用方批准策略。");
        var profile = _account.Snapshot.Profile ??
            throw new ProductAccountException("login_required", "请先登录账号。");
        // Registered on every build before the license context is formed, because validation binds
        // the license to this key's hash.
        var publicKey = _deviceKeyService.GetOrCreatePublicIdentity();
        await _account.RegisterDeviceKeyAsync(publicKey, cancellationToken).ConfigureAwait(false);
        var context = new LicenseValidationContext(
            profile.UserId, profile.CurrentDeviceId, publicKey.Sha256,
            package.Manifest.PackageId, package.Manifest.PackageVersion, package.Manifest.ModelVersion,
            package.ArtifactIds, _clientVersion, _timeProvider.GetUtcNow());
        VerifiedLicenseCapsule verified = null!;
        // A cached capsule is tried first; a missing capsule or a CryptographicException from
        // verification clears the cache and falls through to acquiring a new one, while other
        // exceptions propagate.
        SignedLicenseCapsule? current = _licenseStore.Load(package.Manifest.PackageId);
        bool currentVerified = false;
        try
        {
            if (current is null) throw new CryptographicException("本地没有可复用的模型许可。");
            verified = _licenseVerifier.Verify(current, context);
            currentVerified = true;
        }
        catch (CryptographicException)
        {
            _licenseStore.Clear(package.Manifest.PackageId);
        }
        if (!currentVerified)
        {
            var capsule = await _account.AcquireLicenseAsync(package.Manifest.PackageId, publicKey, cancellationToken).ConfigureAwait(false);
            // The time is refreshed because the acquisition awaits, and verifying with the earlier
            // time could accept a capsule against a stale clock.
            verified = _licenseVerifier.Verify(capsule, context with { Now = _timeProvider.GetUtcNow() });
            // Saved only after the new capsule verifies, so the cache never holds one that failed
            // this context.
            _licenseStore.Save(package.Manifest.PackageId, capsule);
        }
        // The bundle is disposed once the factory returns or throws, so decrypted material exists
        // only for the factory call.
        var bundle = new ModelUnlockService().Unlock(package, verified, _deviceKeyService);
        try
        {
            var session = await sessionFactory(package, bundle, cancellationToken).ConfigureAwait(false);
            // Carries the license expiry with the session so CommitSession can reject it or arm
            // the expiry timer.
            return new SessionBuild<TSession>(session, verified.Payload.ExpiresAt);
        }
        finally { bundle.Dispose(); }
    }

    /// <summary>
    /// Crypto, IO and data errors on the active package fall back to last-known-good, and the same
    /// errors there yield null; any other exception type propagates.
    /// </summary>
    private VerifiedEncryptedPackage? ResolveActivationWithRecovery()
    {
        try
        {
            var current = _activationStore.ResolveActive(_packageVerifier);
            if (current is not null) return current;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or InvalidDataException) { }
        try { return _activationStore.ResolveLastKnownGood(_packageVerifier); }
        catch (Exception ex) when (ex is CryptographicException or IOException or InvalidDataException) { return null; }
    }
    /// <summary>
    /// Swaps in a cleared snapshot under the lock, then disposes the timer and session outside it,
    /// ignoring session disposal errors; security invalidation passes true, Dispose passes false.
    /// </summary>
    public void InvalidateModelSession(bool clearLicenses)
    {
        IDisposable? previous; ITimer? timer; ModelAuthorizationSnapshot snapshot;
        lock (_stateLock)
        {
            previous = _currentSession; _currentSession = null; _currentPackageSha256 = null; timer = _expirationTimer; _expirationTimer = null;
            snapshot = new ModelAuthorizationSnapshot(false, false, false, false, DateTimeOffset.MinValue, null);
            _state = snapshot;
        }
        timer?.Dispose();
        try { previous?.Dispose(); } catch { }
        if (clearLicenses) _licenseStore.ClearAll();
        Changed?.Invoke(this, snapshot);
    }
    private void OnSecurityContextInvalidated(object? sender, EventArgs e)
    {
        // Bumped before clearing, so a build in flight either fails its commit check or commits
        // first and is then cleared by the call below.
        Interlocked.Increment(ref _securityGeneration);
        InvalidateModelSession(true);
    }
    private void OnTrustedTimeSynchronized(object? sender, EventArgs e)
    {
        SessionExpiration? expired;
        lock (_stateLock)
        {
            // Captures the current session and snapshot as an expiry key; ExpireCurrentSession
            // then re-arms or clears against the resynchronized time.
            expired = !_disposed && _currentSession is not null
                ? new SessionExpiration(this, _currentSession, _state)
                : null;
        }
        if (expired is not null) ExpireCurrentSession(expired);
    }

    private void CommitSession(IDisposable session, ModelAuthorizationSnapshot snapshot,
        string packageSha256, long expectedGeneration)
    {
        // An expired license is rejected before any state changes, leaving the current session
        // untouched.
        if (snapshot.LicenseExpiresAt <= _timeProvider.GetUtcNow())
            throw new CryptographicException("模型许可在会话提交前已经到期。");
        var expirationState = new SessionExpiration(this, session, snapshot);
        // Created with an infinite due time so it cannot fire before the session it expires is
        // published; it is armed only after the swap.
        var nextTimer = _timeProvider.CreateTimer(static value =>
            ((SessionExpiration)value!).Owner.ExpireCurrentSession((SessionExpiration)value!),
            expirationState, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        IDisposable? previousSession; ITimer? previousTimer;
        ModelAuthorizationSnapshot previousState; string? previousPackageSha256;
        // Clamped at zero, so a license only moments from expiry fires the timer immediately
        // rather than passing a negative due time.
        var delay = snapshot.LicenseExpiresAt - _timeProvider.GetUtcNow();
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        try
        {
            lock (_stateLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Checked inside the lock so the test and the swap are atomic; an increment
                // landing after this is followed by InvalidateModelSession, which clears the
                // just-committed session.
                if (Interlocked.Read(ref _securityGeneration) != expectedGeneration)
                    throw new CryptographicException("账号、设备或许可安全上下文在会话构建期间已失效。");
                previousSession = _currentSession; previousTimer = _expirationTimer; previousState = _state;
                previousPackageSha256 = _currentPackageSha256;
                _currentSession = session; _currentPackageSha256 = packageSha256; _expirationTimer = nextTimer; _state = snapshot;
            }
        }
        catch
        {
            nextTimer.Dispose();
            throw;
        }

        try
        {
            if (!nextTimer.Change(delay, Timeout.InfiniteTimeSpan))
                throw new CryptographicException("无法设置模型许可失效清理计时器。");
        }
        catch
        {
            bool restored = false;
            lock (_stateLock)
            {
                // Restores the earlier state only if nothing has replaced the new session
                // meanwhile; otherwise the earlier timer and session are no longer referenced and
                // are disposed here.
                if (ReferenceEquals(_currentSession, session) && ReferenceEquals(_state, snapshot))
                {
                    _currentSession = previousSession; _currentPackageSha256 = previousPackageSha256;
                    _expirationTimer = previousTimer; _state = previousState;
                    restored = true;
                }
            }
            nextTimer.Dispose();
            if (!restored)
            {
                previousTimer?.Dispose();
                try { previousSession?.Dispose(); } catch { }
            }
            throw;
        }

        // The earlier session is disposed only after the new one is live and its timer is armed.
        previousTimer?.Dispose();
        try { previousSession?.Dispose(); } catch { }
        // If an expiry or invalidation already replaced the snapshot, Changed is not raised, so
        // listeners never receive a ready state after a clear.
        lock (_stateLock) { if (!ReferenceEquals(_state, snapshot)) return; }
        Changed?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Shared by the timer callback and resync; the reference checks make a callback for a session
    /// that was since replaced or cleared do nothing.
    /// </summary>
    private void ExpireCurrentSession(SessionExpiration expected)
    {
        IDisposable? expired = null; ITimer? timer = null; ModelAuthorizationSnapshot cleared;
        lock (_stateLock)
        {
            if (_disposed || !ReferenceEquals(_currentSession, expected.Session)
                || !ReferenceEquals(_state, expected.State))
                return;
            // Example: the license expires at 12:00 and the resynced clock reads 11:58, so
            // remaining is two minutes and the timer is re-armed instead of clearing.
            var remaining = expected.State.LicenseExpiresAt - _timeProvider.GetUtcNow();
            if (remaining > TimeSpan.Zero)
            {
                // 可信时钟被重新同步到较早时刻时，只按剩余差值安排下一次截止点。
                _expirationTimer?.Change(remaining, Timeout.InfiniteTimeSpan);
                return;
            }

            // Only an expired license reaches this point; it is cleared exactly like an
            // invalidation, but only this package's capsule is removed afterwards.
            expired = _currentSession; _currentSession = null; _currentPackageSha256 = null;
            timer = _expirationTimer; _expirationTimer = null;
            cleared = new ModelAuthorizationSnapshot(false, false, false, false, DateTimeOffset.MinValue, null);
            _state = cleared;
        }
        timer?.Dispose();
        try { expired?.Dispose(); } catch { }
        // PackageId 属于内存状态，不能删除 Current；只清理当前这份过期 Capsule。
        if (expected.State.PackageId is not null) _licenseStore.Clear(expected.State.PackageId);
        Changed?.Invoke(this, cleared);
    }

    /// <summary>
    /// Timer state and identity key: the owner routes the static callback, and the session and
    /// snapshot references detect replacement.
    /// </summary>
    private sealed record SessionExpiration(
        SecureModelRuntime Owner, IDisposable Session, ModelAuthorizationSnapshot State);

    /// <summary>
    /// Pairs a built session with its license expiry until CommitSession takes ownership of it.
    /// </summary>
    private sealed record SessionBuild<TSession>(TSession Session, DateTimeOffset LicenseExpiresAt)
        where TSession : class, IDisposable;

    public void Dispose()
    {
        if (_disposed) return;
        // Bumped before setting the flag, so a build in flight fails at commit on either the
        // generation check or the disposed check.
        Interlocked.Increment(ref _securityGeneration);
        _disposed = true;
        _account.SecurityContextInvalidated -= OnSecurityContextInvalidated;
        if (_timeProvider is ServerTimeProvider trusted) trusted.Synchronized -= OnTrustedTimeSynchronized;
        // Passes false, so cached licenses stay on disk and remain reusable by a later runtime.
        InvalidateModelSession(false);
        _gate.Dispose(); GC.SuppressFinalize(this);
    }
}
