/*
 * Keeps one product account session: it restores, logs in, registers, refreshes and logs out
 * against an account service, holds the token pair in memory and in a token store, and publishes
 * each state change as a snapshot. Each operation that reads or changes the tokens runs under a
 * single-entry semaphore, and the private helpers assume the caller already holds it. Calls that
 * need an account use the in-memory access token; a 401 leads to one refresh with a profile reload
 * and one retry, and a failed refresh or second 401 drops the tokens and moves the session to
 * OfflineAuthenticationRequired. Logout first records the refresh token in a pending-logout store,
 * and new logins are refused until the server confirms that logout. Listeners follow state through
 * Changed, while SecurityContextInvalidated fires when credentials are dropped or the profile
 * shows a restricted state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrineVel.Auth;

public sealed partial class ProductAccountSession
{
	private readonly IProductAccountApi _api;

	private readonly IAccountTokenStore _tokenStore;

	private readonly IPendingLogoutStore _pendingLogoutStore;

	private readonly string _installationId;

	private readonly string _clientVersion;

	private readonly TimeProvider _timeProvider;

	/// <summary>
	/// Serializes every token-touching operation, one at a time. It is not reentrant, so code that
	/// already holds it must call the private helpers, never the public gated methods, or it will
	/// wait on itself forever.
	/// </summary>
	private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

	/// <summary>
	/// The live token pair, or null when no usable session exists. It is set only after
	/// ValidateTokens passes and after the same pair has been saved to _tokenStore.
	/// </summary>
	private AccountTokens _tokens;

	private long _sessionVersion;

	/// <summary>
	/// Replaced as a whole by PublishState, never mutated, so a reader always sees one consistent
	/// state, profile and reason.
	/// </summary>
	private ProductSessionSnapshot _snapshot;

	private EventHandler<ProductSessionSnapshot> _changed;

	private EventHandler _securityContextInvalidated;

	/// <summary>
	/// The same clock that stamps snapshots and judges entitlement windows, so callers can compare
	/// times against the session's notion of now.
	/// </summary>
	internal TimeProvider AuthorizationTime => _timeProvider;

	public DateTimeOffset AuthorizationUtcNow => _timeProvider.GetUtcNow();

	public ProductSessionSnapshot Snapshot => _snapshot;

	/// <summary>
	/// Cleared by PublishState when the user changes or the session signs out, so a profile from
	/// one account is never shown for another.
	/// </summary>
	public UserPresentationProfile? CachedUserPresentation { get; private set; }

	/// <summary>
	/// Custom accessors add and remove handlers with a compare-and-swap loop: the new delegate is
	/// installed only if the field still holds the value that was read, otherwise the loop reruns
	/// with the fresher value, so concurrent subscribers do not lose each other.
	/// </summary>
	public event EventHandler<ProductSessionSnapshot>? Changed
	{
		add
		{
			EventHandler<ProductSessionSnapshot> originalValue = _changed;
			EventHandler<ProductSessionSnapshot> newValue;
			do
			{
				newValue = originalValue;
				EventHandler<ProductSessionSnapshot> updated = (EventHandler<ProductSessionSnapshot>)Delegate.Combine(newValue, value);
				originalValue = System.Threading.Interlocked.CompareExchange(ref _changed, updated, newValue);
			}
			while (originalValue != newValue);
		}
		remove
		{
			EventHandler<ProductSessionSnapshot> originalValue = _changed;
			EventHandler<ProductSessionSnapshot> newValue;
			do
			{
				newValue = originalValue;
				EventHandler<ProductSessionSnapshot> updated = (EventHandler<ProductSessionSnapshot>)Delegate.Remove(newValue, value);
				originalValue = System.Threading.Interlocked.CompareExchange(ref _changed, updated, newValue);
			}
			while (originalValue != newValue);
		}
	}

	/// <summary>
	/// Raised when tokens are dropped or the profile shows a restricted state; subscribers are
	/// expected to discard anything built on the old credentials. It uses the same compare-and-swap
	/// accessors as Changed.
	/// </summary>
	public event EventHandler? SecurityContextInvalidated
	{
		add
		{
			EventHandler originalValue = _securityContextInvalidated;
			EventHandler newValue;
			do
			{
				newValue = originalValue;
				EventHandler updated = (EventHandler)Delegate.Combine(newValue, value);
				originalValue = System.Threading.Interlocked.CompareExchange(ref _securityContextInvalidated, updated, newValue);
			}
			while (originalValue != newValue);
		}
		remove
		{
			EventHandler originalValue = _securityContextInvalidated;
			EventHandler newValue;
			do
			{
				newValue = originalValue;
				EventHandler updated = (EventHandler)Delegate.Remove(newValue, value);
				originalValue = System.Threading.Interlocked.CompareExchange(ref _securityContextInvalidated, updated, newValue);
			}
			while (originalValue != newValue);
		}
	}

	/// <summary>
	/// Raised only by CacheUserPresentation, after CachedUserPresentation has been replaced.
	/// </summary>
	public event EventHandler? UserPresentationChanged;

	public ProductAccountSession(IProductAccountApi api, IAccountTokenStore tokenStore, string installationId, string clientVersion, TimeProvider? timeProvider = null, IPendingLogoutStore? pendingLogoutStore = null)
	{
		_api = api ?? throw new ArgumentNullException("api");
		_tokenStore = tokenStore ?? throw new ArgumentNullException("tokenStore");
		_pendingLogoutStore = pendingLogoutStore ?? NullPendingLogoutStore.Instance;
		ArgumentException.ThrowIfNullOrWhiteSpace(installationId, "installationId");
		ArgumentException.ThrowIfNullOrWhiteSpace(clientVersion, "clientVersion");
		if (!SemanticVersion.IsValid(clientVersion))
		{
			throw new ArgumentException("客户端版本必须符合严格 SemVer 2.0.0。", "clientVersion");
		}
		_installationId = installationId;
		_clientVersion = clientVersion;
		// The clock falls back in order: an explicit provider, then the server clock of a concrete
		// ProductAccountApi, then the system clock. Any other IProductAccountApi therefore uses
		// local time for entitlement checks.
		_timeProvider = timeProvider ?? (api as ProductAccountApi)?.ServerTime ?? TimeProvider.System;
		// A new session starts signed out with no profile, even if the token store holds tokens;
		// RestoreAsync must be called to resume it.
		_snapshot = new ProductSessionSnapshot(ProductSessionState.SignedOut, null, null, _timeProvider.GetUtcNow());
	}

	/// <summary>
	/// Resumes a session at startup. An unfinished logout is settled first, and the stored refresh
	/// token is then traded for a fresh pair rather than reusing the stored access token.
	/// </summary>
	public async Task RestoreAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// A pending logout wins over stored tokens: local credentials are wiped and the server
			// logout retried. If the server still has not confirmed, the method stops signed out
			// with reason logout_pending and does not restore.
			if (_pendingLogoutStore.Load() != null)
			{
				_tokens = null;
				_tokenStore.Clear();
				PublishState(ProductSessionState.SignedOut, null, "logout_pending");
				_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
				bool logoutCompleted = await TryCompletePendingLogoutAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				// The second publish replaces the logout_pending reason with null once the server
				// has confirmed the logout.
				PublishState(ProductSessionState.SignedOut, null, logoutCompleted ? null : "logout_pending");
				if (!logoutCompleted)
				{
					return;
				}
			}
			AccountTokens storedTokens = _tokenStore.Load();
			if (storedTokens == null)
			{
				PublishState(ProductSessionState.SignedOut, null, null);
				return;
			}
			PublishState(ProductSessionState.Restoring, null, null);
			// The stored pair is removed before the refresh, so a failed refresh leaves nothing
			// behind. On success RefreshAndLoadProfileAsync saves the new pair again.
			_tokenStore.Clear();
			_tokens = null;
			try
			{
				await RefreshAndLoadProfileAsync(storedTokens.RefreshToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Caller cancellation still ends in OfflineAuthenticationRequired, and the
				// cancellation is rethrown so the caller sees it.
				RequireOfflineAuthentication("refresh_cancelled");
				throw;
			}
			catch (Exception exception) when (exception is ProductAccountException || exception is HttpRequestException || exception is TaskCanceledException)
			{
				ProductAccountException accountException = exception as ProductAccountException;
				RequireOfflineAuthentication(accountException?.Code ?? "refresh_uncertain");
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	public Task LoginAsync(string username, string password, CancellationToken cancellationToken = default(CancellationToken))
	{
		// Runs inside AuthenticateAsync, so the gate, the pending-logout check and the clearing of
		// old tokens all happen before the login request goes out.
		return AuthenticateAsync(() => _api.LoginAsync(new LoginRequest(username.Trim(), password, _installationId, null), cancellationToken), cancellationToken);
	}

	public Task RegisterAsync(string username, string password, string agreementVersion, CancellationToken cancellationToken = default(CancellationToken))
	{
		return AuthenticateAsync(async delegate
		{
			string normalizedUsername = username.Trim();
			// A failure of the registration call itself propagates unchanged, because no account
			// exists yet.
			await _api.RegisterAsync(new RegisterRequest(normalizedUsername, password, agreementVersion), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				return await _api.LoginAsync(new LoginRequest(normalizedUsername, password, _installationId, null), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception exception) when (exception is ProductAccountException || exception is HttpRequestException || exception is TaskCanceledException)
			{
				ProductAccountException ex = exception as ProductAccountException;
				throw new ProductAccountException("registration_login_failed", "账号已注册，但自动登录未完成。请切换到登录页重试。", exception, ex?.StatusCode);
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Reloads the profile and republishes the state without refreshing tokens. LoadProfileAsync
	/// reads _tokens.AccessToken directly, so it requires a signed-in session.
	/// </summary>
	public async Task RefreshProfileAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			await LoadProfileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<ProductDevice[]> GetDevicesAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			EnsureSignedIn();
			ProductDevice[] devices = await _api.GetDevicesAsync(_tokens.AccessToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			string currentDeviceId = _snapshot.Profile?.CurrentDeviceId;
			// IsCurrent is recomputed locally by ordinal comparison with the profile's current
			// device id, overriding whatever the server sent. Each element is a copy made by the
			// with-expression.
			return devices.Select((ProductDevice d) => d with
			{
				IsCurrent = string.Equals(d.DeviceId, currentDeviceId, StringComparison.Ordinal)
			}).ToArray();
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task UnbindDeviceAsync(string deviceId, CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			EnsureSignedIn();
			string currentDeviceId = _snapshot.Profile?.CurrentDeviceId;
			// Whether the current device is the target is decided before the call, from the
			// profile as it stood then.
			bool currentDeviceWasUnbound = string.Equals(currentDeviceId, deviceId, StringComparison.Ordinal);
			await _api.UnbindDeviceAsync(_tokens.AccessToken, deviceId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// Unbinding this device ends the local session, because its tokens belong to the
			// removed binding. Unbinding any other device reloads the profile so device counts and
			// lists stay current.
			if (currentDeviceWasUnbound)
			{
				RequireOfflineAuthentication("current_device_unbound");
			}
			else
			{
				await LoadProfileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task LogoutAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Falls back to the stored pair so a logout still reaches the server when the session
			// never restored, for example after OfflineAuthenticationRequired.
			AccountTokens accountTokens = _tokens ?? _tokenStore.Load();
			_tokens = null;
			try
			{
				if (accountTokens != null)
				{
					// The refresh token is written to the pending-logout store before local
					// credentials are wiped, so the server revocation can be retried later, even
					// after a restart.
					_pendingLogoutStore.Save(new PendingLogout(accountTokens.RefreshToken));
				}
			}
			finally
			{
				_tokenStore.Clear();
				try
				{
					PublishState(ProductSessionState.SignedOut, null, null);
				}
				finally
				{
					_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
				}
			}
			// A failed server logout leaves the session signed out locally; only the published
			// reason changes to logout_pending.
			if (!(await TryCompletePendingLogoutAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)))
			{
				PublishState(ProductSessionState.SignedOut, null, "logout_pending");
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Local credentials are wiped before the server is contacted, even when no logout is pending.
	/// It returns true when there was nothing to send or the server confirmed the logout.
	/// </summary>
	public async Task<bool> RetryPendingLogoutAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			_tokens = null;
			_tokenStore.Clear();
			PublishState(ProductSessionState.SignedOut, null, "logout_pending");
			_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
			bool logoutCompleted = await TryCompletePendingLogoutAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			PublishState(ProductSessionState.SignedOut, null, logoutCompleted ? null : "logout_pending");
			return logoutCompleted;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<DeviceKeyRegistrationResponse> RegisterDeviceKeyAsync(DevicePublicIdentity publicIdentity, CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Needs only a signed-in session, not an entitlement. There is no refresh-and-retry on
			// 401 here, so an expired access token surfaces to the caller.
			EnsureSignedIn();
			DeviceKeyRegistrationResponse result = await _api.RegisterDeviceKeyAsync(_tokens.AccessToken, new DeviceKeyRegistrationRequest("RSA-3072-CNG", Convert.ToBase64String(publicIdentity.SubjectPublicKeyInfo)), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return result;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<SignedLicenseCapsule> AcquireLicenseAsync(string packageId, DevicePublicIdentity publicIdentity, CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// The client version travels with the license request. ExecuteEntitledAsync checks
			// entitlement before the call and handles a single token refresh.
			SignedLicenseCapsule result = await ExecuteEntitledAsync((string token) => _api.AcquireModelLicenseAsync(token, packageId, new ModelLicenseRequest(_clientVersion), cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return result;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<ModelPackageDiscoveryResult> GetCurrentModelPackageAsync(string? entityTag = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// The optional entityTag is passed through to the API unchanged.
			ModelPackageDiscoveryResult result = await ExecuteEntitledAsync((string token) => _api.GetCurrentModelPackageAsync(token, _clientVersion, entityTag, cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return result;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task<ModelPackageDownloadReceipt> DownloadModelPackageAsync(ModelPackageDescriptor descriptor, Stream destination, IProgress<ModelPackageDownloadProgress>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// On an account-service 401 the whole download runs again with the same destination
			// stream and progress reporter.
			ModelPackageDownloadReceipt result = await ExecuteEntitledAsync((string token) => _api.DownloadModelPackageAsync(token, _clientVersion, descriptor, destination, progress, cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return result;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Runs a model call for an entitled account; the caller already holds the gate. A 401 from the
	/// account service triggers one refresh and profile reload, as in ExecuteForUserAsync; the model
	/// download's own CDN 401 is not a token expiry and passes through.
	/// </summary>
	private async Task<T> ExecuteEntitledAsync<T>(Func<string, Task<T>> operation, CancellationToken cancellationToken)
	{
		// Entitlement is judged from the cached profile and the session clock, so no request is
		// sent for an account known to lack a valid model_use entitlement.
		EnsureEntitled();
		try
		{
			return await operation(_tokens.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (ProductAccountException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && !IsModelDownloadError(ex))
		{
			// Any refresh failure, including cancellation, drops the session to
			// OfflineAuthenticationRequired before the exception is rethrown.
			try
			{
				await RefreshAndLoadProfileAsync(_tokens.RefreshToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch
			{
				RequireOfflineAuthentication("login_required");
				throw;
			}
			// The reloaded profile may have lost the entitlement; that throws entitlement_required
			// without dropping the tokens.
			EnsureEntitled();
			try
			{
				return await operation(_tokens.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (ProductAccountException ex2) when (ex2.StatusCode == HttpStatusCode.Unauthorized && !IsModelDownloadError(ex2))
			{
				// A second account-service 401 right after a successful refresh means the new
				// token is rejected as well, so the session is dropped.
				RequireOfflineAuthentication("login_required");
				throw;
			}
		}
	}

	/// <summary>
	/// Runs an observation upload with the access token of the expected account (the app's
	/// IObservationAuthentication adapter); the account is checked under the gate.
	/// </summary>
	public async Task<T> ExecuteObservationAsync<T>(string expectedUserId, Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// Checks the snapshot and tokens instead of calling EnsureSignedIn, so a signed-in
			// session in any state other than authenticated is also refused. A 401 from the
			// operation is passed to the caller with no refresh.
			EnsureObservationAccount(expectedUserId);
			return await operation(_tokens.AccessToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Returns true when no logout is pending or the server accepts the stored refresh token, and
	/// only then clears the record. Service, transport and timeout failures return false and keep
	/// the record for a later retry; caller cancellation is rethrown.
	/// </summary>
	private async Task<bool> TryCompletePendingLogoutAsync(CancellationToken cancellationToken)
	{
		PendingLogout pendingLogout = _pendingLogoutStore.Load();
		if (pendingLogout == null)
		{
			return true;
		}
		try
		{
			await _api.LogoutWithRefreshAsync(new LogoutRequest(pendingLogout.RefreshToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			_pendingLogoutStore.Clear();
			return true;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (exception is ProductAccountException || exception is HttpRequestException || exception is TaskCanceledException)
		{
			return false;
		}
	}

	private async Task AuthenticateAsync(Func<Task<AccountTokens>> authenticate, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// A login is refused while an older logout is unconfirmed, so an unrevoked refresh
			// token is never left behind on the server.
			if (!(await TryCompletePendingLogoutAsync(cancellationToken)))
			{
				throw new ProductAccountException("logout_pending", "上次退出仍待服务器确认，请联网后重试。");
			}
			// The previous credentials are dropped and invalidation is raised before the request,
			// so a failed login leaves no older account usable.
			_tokens = null;
			_tokenStore.Clear();
			_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
			AccountTokens tokens = await authenticate().ConfigureAwait(continueOnCapturedContext: false);
			ValidateTokens(tokens);
			// Tokens are persisted before the profile loads; if the profile load fails,
			// RequireOfflineAuthentication removes them again.
			_tokenStore.Save(tokens);
			_tokens = tokens;
			try
			{
				await LoadProfileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch
			{
				RequireOfflineAuthentication("profile_unavailable");
				throw;
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Trades the refresh token for a new pair, which is validated before it is saved and used,
	/// then reloads the profile with it. Failures pass to the caller, which decides what they end.
	/// </summary>
	private async Task RefreshAndLoadProfileAsync(string refreshToken, CancellationToken cancellationToken)
	{
		// The new pair replaces the old one only after validation, so an empty token from the
		// server never reaches _tokens or the store. It assumes the caller holds the gate.
		AccountTokens accountTokens = await _api.RefreshAsync(new RefreshRequest(refreshToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		ValidateTokens(accountTokens);
		_tokenStore.Save(accountTokens);
		_tokens = accountTokens;
		await LoadProfileAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// Fetches the profile with the current access token, rejects incomplete data as
	/// invalid_profile, and publishes the derived state. For example, an active entitlement whose
	/// ValidUntil is already past gives EntitlementExpired.
	/// </summary>
	private async Task LoadProfileAsync(CancellationToken cancellationToken)
	{
		ProductProfile profile = await _api.GetProfileAsync(_tokens.AccessToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (string.IsNullOrWhiteSpace(profile.UserId) || string.IsNullOrWhiteSpace(profile.Username) || string.IsNullOrWhiteSpace(profile.CurrentDeviceId) || profile.Entitlements == null || profile.Devices == null || profile.DeviceCount < 0 || profile.DeviceLimit < 0)
		{
			throw new ProductAccountException("invalid_profile", "账号资料无效。");
		}
		DateTimeOffset now = _timeProvider.GetUtcNow();
		ProductSessionState state = EvaluateEntitlement(profile, now).Item1;
		// The current device is the one flagged IsCurrent or the one whose id matches
		// CurrentDeviceId. If more than one device matches, SingleOrDefault throws
		// InvalidOperationException.
		ProductDevice currentDevice = profile.Devices.SingleOrDefault((ProductDevice d) => d.IsCurrent || d.DeviceId == profile.CurrentDeviceId);
		// A current device whose status is not active, compared case-insensitively, overrides any
		// entitlement result with DeviceRevoked. A profile that lists no matching device keeps the
		// entitlement state.
		if (currentDevice != null && !string.Equals(currentDevice.Status, "active", StringComparison.OrdinalIgnoreCase))
		{
			state = ProductSessionState.DeviceRevoked;
		}
		PublishState(state, profile, null);
		// These restricted states keep the profile in the snapshot but still raise invalidation,
		// after the snapshot is published, so listeners stop using entitled resources.
		if (state == ProductSessionState.NoModelEntitlement || state == ProductSessionState.EntitlementExpired || state == ProductSessionState.DeviceRevoked)
		{
			_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
		}
	}

	private static (ProductSessionState, string) EvaluateEntitlement(ProductProfile? profile, DateTimeOffset now)
	{
		// Only the entitlement with feature model_use on channel internal counts, matched
		// ordinally. A null profile yields none, and duplicates make SingleOrDefault throw.
		ProductEntitlement productEntitlement = profile?.Entitlements.SingleOrDefault((ProductEntitlement value) => string.Equals(value.Feature, "model_use", StringComparison.Ordinal) && string.Equals(value.Channel, "internal", StringComparison.Ordinal));
		if (productEntitlement == null || !string.Equals(productEntitlement.Status, "active", StringComparison.OrdinalIgnoreCase))
		{
			return (ProductSessionState.NoModelEntitlement, "当前账号没有有效的模型授权。");
		}
		// The window is half-open: ValidFrom is inclusive and ValidUntil exclusive. With
		// ValidUntil 12:00, now 11:59 passes and now 12:00 is expired; a missing ValidUntil means
		// no end.
		if (productEntitlement.ValidFrom > now || (productEntitlement.ValidUntil.HasValue && productEntitlement.ValidUntil.GetValueOrDefault() <= now))
		{
			return (ProductSessionState.EntitlementExpired, "模型授权尚未生效或已经到期。");
		}
		return (ProductSessionState.Authenticated, "模型授权有效。");
	}

	private void EnsureSignedIn()
	{
		// Both the tokens and a loaded profile are required, so a session that is still restoring,
		// or that was dropped offline, counts as signed out.
		if (_tokens == null || _snapshot.Profile == null)
		{
			throw new ProductAccountException("login_required", "请先登录账号。");
		}
	}

	private void EnsureEntitled()
	{
		EnsureSignedIn();
		(ProductSessionState, string) tuple = EvaluateEntitlement(_snapshot.Profile, _timeProvider.GetUtcNow());
		if (tuple.Item1 != ProductSessionState.Authenticated)
		{
			throw new ProductAccountException("entitlement_required", tuple.Item2);
		}
	}

	private void EnsureProfileAccount(string expectedUserId)
	{
		EnsureSignedIn();
		// The expected user id guards against the account changing between a screen being opened
		// and its request being sent.
		if (!Snapshot.IsAuthenticated || !string.Equals(Snapshot.Profile?.UserId, expectedUserId, StringComparison.Ordinal))
		{
			throw new ProductAccountException("profile_account_changed", "账号状态已改变，请重新打开个人资料。");
		}
	}

	private void EnsureObservationAccount(string expectedUserId)
	{
		if (!_snapshot.IsAuthenticated || _tokens == null || !StringComparer.Ordinal.Equals(_snapshot.Profile?.UserId, expectedUserId))
		{
			throw new ProductAccountException("observation_account_changed", "上报所属账号已改变。");
		}
	}

	private void EnsureFeedbackAccount(string expectedUserId)
	{
		EnsureSignedIn();
		if (!string.Equals(_snapshot.Profile.UserId, expectedUserId, StringComparison.Ordinal))
		{
			throw new ProductAccountException("feedback_account_changed", "账号已切换，请重新填写反馈后提交。");
		}
	}

	private static bool IsModelDownloadError(ProductAccountException exception)
	{
		// Model download failures carry codes starting with model_download_; their 401s come from
		// the download path, not from the account token, so they never trigger a refresh.
		return exception.Code.StartsWith("model_download_", StringComparison.Ordinal);
	}

	private static void ValidateTokens(AccountTokens tokens)
	{
		// An empty or whitespace access token or refresh token rejects the whole pair as
		// invalid_response.
		if (string.IsNullOrWhiteSpace(tokens.AccessToken) || string.IsNullOrWhiteSpace(tokens.RefreshToken))
		{
			throw new ProductAccountException("invalid_response", "账号服务返回的令牌无效。");
		}
	}

	/// <summary>
	/// Drops the credentials from memory and the store, raises invalidation, and then publishes the
	/// offline state without a profile, in that order.
	/// </summary>
	private void RequireOfflineAuthentication(string reason)
	{
		_tokens = null;
		_tokenStore.Clear();
		_securityContextInvalidated?.Invoke(this, EventArgs.Empty);
		PublishState(ProductSessionState.OfflineAuthenticationRequired, null, reason);
	}

	private void PublishState(ProductSessionState state, ProductProfile? profile, string? reason)
	{
		// User ids are compared ordinally with nulls included. Going from user A to a snapshot
		// without a profile counts as a change and drops the cached presentation, as does any
		// SignedOut.
		if (_snapshot.Profile?.UserId != profile?.UserId || state == ProductSessionState.SignedOut)
		{
			CachedUserPresentation = null;
		}
		_snapshot = new ProductSessionSnapshot(state, profile, reason, _timeProvider.GetUtcNow());
		// Changed is raised on the calling thread, usually while the gate is held, so a handler
		// that awaits a gated method of this session would deadlock.
		_changed?.Invoke(this, _snapshot);
	}

	private UserPresentationProfile CacheUserPresentation(UserPresentationProfile profile)
	{
		CachedUserPresentation = profile;
		this.UserPresentationChanged?.Invoke(this, EventArgs.Empty);
		return profile;
	}

	public Task<UserPresentationProfile> GetUserPresentationAsync(string expectedUserId, CancellationToken cancellationToken = default(CancellationToken))
	{
		// The result is cached and UserPresentationChanged is raised before the task completes.
		return ExecuteUserPresentationAsync(expectedUserId, async (IUserPresentationApi api, string token) => CacheUserPresentation(await api.GetUserPresentationAsync(token, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)), cancellationToken);
	}

	public Task<UserPresentationProfile> SaveUserPresentationAsync(string expectedUserId, UserPresentationProfile profile, CancellationToken cancellationToken = default(CancellationToken))
	{
		return ExecuteUserPresentationAsync(expectedUserId, async (IUserPresentationApi api, string token) => CacheUserPresentation(await api.SaveUserPresentationAsync(token, profile, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)), cancellationToken);
	}

	public Task<PublicUserPresentation> GetPublicUserPresentationAsync(string expectedUserId, string targetUserId, CancellationToken cancellationToken = default(CancellationToken))
	{
		return ExecuteUserPresentationAsync(expectedUserId, (IUserPresentationApi api, string token) => api.GetPublicUserPresentationAsync(token, targetUserId, cancellationToken), cancellationToken);
	}

	private Task<T> ExecuteUserPresentationAsync<T>(string userId, Func<IUserPresentationApi, string, Task<T>> operation, CancellationToken cancellationToken)
	{
		// Optional capabilities are found by casting the account API. Because this method is not
		// async, a missing capability throws at the call itself instead of returning a faulted
		// task.
		IUserPresentationApi api = _api as IUserPresentationApi;
		if (api == null)
		{
			throw new ProductAccountException("profile_unavailable", "个人资料服务暂时不可用。");
		}
		return ExecuteForUserAsync(userId, (string token) => operation(api, token), cancellationToken);
	}

	private async Task<T> ExecuteForUserAsync<T>(string expectedUserId, Func<string, Task<T>> operation, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			// The session must report IsAuthenticated and belong to expectedUserId before the
			// first request, and again after any refresh.
			EnsureProfileAccount(expectedUserId);
			try
			{
				return await operation(_tokens.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (ProductAccountException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
			{
				try
				{
					await RefreshAndLoadProfileAsync(_tokens.RefreshToken, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					// A refresh that brings back a different account, or a session that is no
					// longer authenticated, is treated as a refresh failure and drops the session.
					EnsureProfileAccount(expectedUserId);
				}
				catch
				{
					RequireOfflineAuthentication("login_required");
					throw;
				}
				try
				{
					return await operation(_tokens.AccessToken).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (ProductAccountException ex2) when (ex2.StatusCode == HttpStatusCode.Unauthorized)
				{
					RequireOfflineAuthentication("login_required");
					throw;
				}
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	public Task<SeasonChatSnapshot> PulseChatAsync(string userId, SeasonChatStateWrite state, CancellationToken cancellationToken)
	{
		return ExecuteChatAsync(userId, (ISeasonChatApi api, string token) => api.PulseChatAsync(token, state, cancellationToken), cancellationToken);
	}

	public Task<SeasonChatMessage> SendChatAsync(string userId, SeasonChatMessageWrite message, CancellationToken cancellationToken)
	{
		return ExecuteChatAsync(userId, (ISeasonChatApi api, string token) => api.SendChatAsync(token, message, cancellationToken), cancellationToken);
	}

	public Task DisconnectChatAsync(string userId, SeasonChatStateWrite state, CancellationToken cancellationToken)
	{
		// Returning true only satisfies the generic result type of ExecuteChatAsync; the value
		// carries no meaning.
		return ExecuteChatAsync(userId, async delegate(ISeasonChatApi api, string token)
		{
			await api.DisconnectChatAsync(token, state, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return true;
		}, cancellationToken);
	}

	public Task ReadChatMentionAsync(string userId, string connectionId, string messageId, CancellationToken cancellationToken)
	{
		return ExecuteChatAsync(userId, async delegate(ISeasonChatApi api, string token)
		{
			await api.ReadChatMentionAsync(token, connectionId, messageId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return true;
		}, cancellationToken);
	}

	private Task<T> ExecuteChatAsync<T>(string userId, Func<ISeasonChatApi, string, Task<T>> operation, CancellationToken cancellationToken)
	{
		ISeasonChatApi api = _api as ISeasonChatApi;
		if (api == null)
		{
			throw new ProductAccountException("chat_unavailable", "聊天室暂时不可用。");
		}
		return ExecuteForUserAsync(userId, (string token) => operation(api, token), cancellationToken);
	}

	public Task<SeasonProgressSnapshot> GetSeasonProgressAsync(string userId, string catalogId, CancellationToken token)
	{
		return ExecuteSeasonProgressAsync(userId, (ISeasonProgressApi api, string accessToken) => api.GetSeasonProgressAsync(accessToken, catalogId, token), token);
	}

	public Task<SeasonProgressResult> WriteSeasonProgressAsync(string userId, SeasonProgressWrite operation, CancellationToken token)
	{
		return ExecuteSeasonProgressAsync(userId, (ISeasonProgressApi api, string accessToken) => api.WriteSeasonProgressAsync(accessToken, operation, token), token);
	}

	private Task<T> ExecuteSeasonProgressAsync<T>(string userId, Func<ISeasonProgressApi, string, Task<T>> operation, CancellationToken cancellationToken)
	{
		ISeasonProgressApi api = _api as ISeasonProgressApi;
		if (api == null)
		{
			throw new ProductAccountException("progress_unavailable", "账号进度服务尚未接通。");
		}
		return ExecuteForUserAsync(userId, (string token) => operation(api, token), cancellationToken);
	}

	public async Task<UserPresentationProfile> SaveUserPresentationChangesAsync(string userId, UserPresentationProfile draft, UserPresentationProfile original, CancellationToken cancellationToken)
	{
		IUserPresentationFieldsApi api = _api as IUserPresentationFieldsApi;
		if (api == null)
		{
			throw new ProductAccountException("profile_unavailable", "个人资料服务尚未更新。");
		}
		// Normalization and validation run before the gate is taken, so invalid input fails
		// without any network call.
		draft = UserPresentationRules.Normalize(draft);
		string validationMessage = UserPresentationRules.Validate(draft);
		if (validationMessage != null)
		{
			throw new ProductAccountException("profile_invalid", validationMessage);
		}
		// A change to the game id or its visibility is saved first through the game-id call; the
		// four presentation fields are then written, and that reply is the saved profile.
		bool identityChanged = draft.GameId != original.GameId || draft.ShowGameId != original.ShowGameId;
		UserPresentationFields fields = new UserPresentationFields(draft.Nickname, draft.AvatarId, draft.IdentityTags, draft.CustomIdentityTags);
		// On a 401 the whole lambda runs again after the refresh, so the game-id save can be sent
		// a second time.
		return await ExecuteForUserAsync(userId, async (string token) =>
		{
			if (identityChanged)
			{
				await api.SaveGameIdentityAsync(token, new UserGameIdentity(draft.GameId, draft.ShowGameId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			return CacheUserPresentation(await api.SavePresentationFieldsAsync(token, fields, cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
		}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}
}
