/*
 * Wraps the account service's HTTP API for login, token refresh, registration, devices and device
 * keys, model licenses and package delivery, feedback, presentation profiles and season chat and
 * progress. Most calls build their request with CreateRequest and then go through SendAsync or
 * SendWithDateAsync. Those read the body under a 1 MiB cap with ReadBoundedAsync, turn failures
 * into ProductAccountException through CreateApiException, and parse success bodies with FromJson.
 * Token, profile, download-ticket and license responses must also carry a usable Date header,
 * which is passed to the shared ServerTimeProvider, and token expiry is computed from it. Model
 * packages come through a separate anonymous HttpClient from origins approved at construction,
 * resume from the destination stream's length, and are checked by size and SHA-256 over up to
 * three passes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace BrineVel.Auth;

/// <summary>
/// 运行时账号API客户端；内部token只用于设置当前内存请求头，不出现在错误或诊断中。
/// </summary>
public sealed class ProductAccountApi : IProductAccountApi, IProductFeedbackApi, IDisposable,
    IUserPresentationApi, ISeasonChatApi, ISeasonProgressApi, IUserPresentationFieldsApi
{
    /// <summary>
    /// Origin that the public constructor and CreateProduction bind the account client to; the
    /// constructor rejects an apiClient whose BaseAddress has a different scheme, host or port.
    /// </summary>
    public static readonly Uri ProductionOrigin = new("https://api.coach-service.example");
    /// <summary>
    /// Default download origin whenever a factory gets no approvedDownloadOrigins list; ticket URLs
    /// on any other origin are then rejected by ValidateDownloadUrl.
    /// </summary>
    public static readonly Uri ProductionModelDownloadOrigin = new("https://download.coach-service.example");
    /// <summary>
    /// Default discovery and ticket paths. The ticket template must contain {package_id} exactly
    /// once, and GetDownloadTicketAsync replaces it with the descriptor's package id.
    /// </summary>
    public static readonly ModelDeliveryEndpoints BackendModelDeliveryEndpoints = new(
        "/api/v1/models/current",
        "/api/v1/models/{package_id}/download-ticket");

    /// <summary>
    /// Cap of 1 MiB (1,048,576 bytes) on every account-service body read by ReadBoundedAsync,
    /// checked against Content-Length and again while streaming.
    /// </summary>
    private const int MaximumResponseBytes = 1048576;
    /// <summary>
    /// Cap of 256 MiB for a model package: larger descriptors are rejected, and a download stops
    /// once the bytes received pass it.
    /// </summary>
    private const long MaximumModelPackageSizeBytes = 268435456L;
    /// <summary>
    /// Number of passes in DownloadModelPackageAsync; each pass asks for a fresh ticket, and every
    /// progress update reports this value as the total.
    /// </summary>
    private const int MaximumDownloadAttempts = 3;

    /// <summary>
    /// A ticket's ExpiresAt may lie at most 31 minutes after the response's server Date. With a
    /// Date of 10:00, a ticket expiring at 10:31 passes and one expiring at 10:32 is rejected as
    /// invalid.
    /// </summary>
    private static readonly TimeSpan DownloadTicketRefreshMargin = TimeSpan.FromMinutes(31);
    /// <summary>
    /// Optional observer that receives only a request phase and the numeric status code once a
    /// response arrives; anything it throws is swallowed, so it cannot change the outcome of a
    /// request.
    /// </summary>
    public System.Action<ProductAccountRequestDiagnostic>? RequestDiagnostic { get; set; }

    private void Report(ProductAccountRequestPhase phase, System.Net.HttpStatusCode status)
    {
        try { RequestDiagnostic?.Invoke(new ProductAccountRequestDiagnostic(phase, (int)status)); }
        catch { }
    }
    /// <summary>
    /// Maps a path to a diagnostic phase after dropping any query string, so a query never changes
    /// the phase. Ticket and license paths match by prefix and suffix around the package id, and
    /// any other path is Other.
    /// </summary>
    private static ProductAccountRequestPhase Classify(string path)
    {
        string stable = path.Split('?')[0];
        if (stable == "/api/v1/auth/login") return ProductAccountRequestPhase.Login;
        if (stable == "/api/v1/auth/refresh") return ProductAccountRequestPhase.Refresh;
        if (stable == "/api/v1/me") return ProductAccountRequestPhase.Profile;
        if (stable == "/api/v1/me/device-key") return ProductAccountRequestPhase.DeviceKey;
        if (stable.StartsWith("/api/v1/models/", StringComparison.Ordinal) && stable.EndsWith("/download-ticket", StringComparison.Ordinal)) return ProductAccountRequestPhase.ModelTicket;
        if (stable.StartsWith("/api/v1/models/", StringComparison.Ordinal) && stable.EndsWith("/license", StringComparison.Ordinal)) return ProductAccountRequestPhase.ModelLicense;
        return ProductAccountRequestPhase.Other;
    }

    /// <summary>
    /// Client for the account service; its BaseAddress must match serviceOrigin, and the relative
    /// paths from CreateRequest resolve against it.
    /// </summary>
    private readonly HttpClient apiClient;
    /// <summary>
    /// Client used only for package bytes. It must be a different instance from apiClient and must
    /// have no default Authorization header, so the download requests built here carry no bearer
    /// token.
    /// </summary>
    private readonly HttpClient downloadClient;
    /// <summary>
    /// Ownership flags read only by Dispose; a client passed in by a caller stays undisposed unless
    /// its flag is true.
    /// </summary>
    private readonly bool ownsApiClient;
    private readonly bool ownsDownloadClient;
    private readonly Uri serviceOrigin;
    /// <summary>
    /// Normalized, de-duplicated scheme-host-port origins that every ticket download URL must
    /// match.
    /// </summary>
    private readonly Uri[] approvedDownloadOrigins;
    /// <summary>
    /// Null only when the internal constructor receives null; model discovery and ticket calls then
    /// fail through GetModelDeliveryEndpointsOrThrow.
    /// </summary>
    private readonly ModelDeliveryEndpoints? modelDeliveryEndpoints;
    /// <summary>
    /// Wraps the injected TimeProvider. SendWithDateAsync passes server Date headers to it, and
    /// GetDownloadTicketAsync reads the current time from it.
    /// </summary>
    private readonly ServerTimeProvider serverTime;

    /// <summary>
    /// Gives other code in the assembly the same provider instance that receives the server Date
    /// headers.
    /// </summary>
    internal TimeProvider ServerTime => serverTime;

    /// <summary>
    /// Public entry for a caller-supplied account client. It is bound to the production origins and
    /// endpoints, a new download client is always created and owned, and ownsClient decides whether
    /// the caller's client is disposed along with this object.
    /// </summary>
    public ProductAccountApi(HttpClient client, bool ownsClient = false)
        : this(
            client,
            CreatePackageDownloadClient(),
            ProductionOrigin,
            new[] { ProductionModelDownloadOrigin },
            BackendModelDeliveryEndpoints,
            allowHttpLoopback: false,
            ownsClient,
            ownsDownloadClient: true)
    {
    }

    /// <summary>
    /// Validates everything up front so later calls need not recheck it: two distinct clients, an
    /// HTTPS service origin that matches apiClient.BaseAddress, no preset Authorization on the
    /// download client, at least one acceptable download origin, and well-formed delivery paths.
    /// Any failure throws ArgumentException or ArgumentNullException.
    /// </summary>
    internal ProductAccountApi(
        HttpClient apiClient,
        HttpClient downloadClient,
        Uri serviceOrigin,
        IEnumerable<Uri> approvedDownloadOrigins,
        ModelDeliveryEndpoints? modelDeliveryEndpoints,
        bool allowHttpLoopback,
        bool ownsApiClient = false,
        bool ownsDownloadClient = false,
        TimeProvider? timeProvider = null)
    {
        this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        this.downloadClient = downloadClient ?? throw new ArgumentNullException(nameof(downloadClient));
        serverTime = new ServerTimeProvider(timeProvider ?? TimeProvider.System);
        // Sharing one instance would let the account client's default headers, including any
        // Authorization, reach the download origins.
        if (ReferenceEquals(this.apiClient, this.downloadClient))
        {
            throw new ArgumentException("账号API与模型下载必须使用独立HttpClient安全边界。", nameof(downloadClient));
        }
        // Throws unless the origin is absolute HTTPS with path "/" and no user info, query or
        // fragment; the result keeps only scheme, host and port.
        this.serviceOrigin = NormalizeOrigin(serviceOrigin);
        // A client without a BaseAddress could not resolve the relative request paths, so it is
        // refused along with any client that points at another origin.
        if (this.apiClient.BaseAddress is null ||
            !SameOrigin(this.apiClient.BaseAddress, this.serviceOrigin))
        {
            throw new ArgumentException("账号服务必须使用固定 HTTPS 源。", nameof(apiClient));
        }
        if (this.downloadClient.DefaultRequestHeaders.Authorization is not null)
        {
            throw new ArgumentException("模型下载客户端禁止预设Authorization。", nameof(downloadClient));
        }
        // Checked here because the foreach in NormalizeDownloadOrigins would otherwise fail on a
        // null sequence with a less specific exception.
        approvedDownloadOrigins = approvedDownloadOrigins
            ?? throw new ArgumentNullException(nameof(approvedDownloadOrigins));
        this.approvedDownloadOrigins = NormalizeDownloadOrigins(
            approvedDownloadOrigins,
            allowHttpLoopback);
        // Null is kept as it is, so the object still serves account calls; only model discovery
        // and ticket requests need these paths.
        this.modelDeliveryEndpoints = modelDeliveryEndpoints is null
            ? null
            : NormalizeModelDeliveryEndpoints(modelDeliveryEndpoints);
        this.ownsApiClient = ownsApiClient;
        this.ownsDownloadClient = ownsDownloadClient;
    }

    /// <summary>创建生产客户端；默认会同时创建只用于模型下载的安全匿名客户端。</summary>
    public static ProductAccountApi CreateProduction(
        ModelDeliveryEndpoints? modelDeliveryEndpoints = null,
        IEnumerable<Uri>? approvedDownloadOrigins = null) =>
        new(
            CreateHttpClient(ProductionOrigin),
            CreatePackageDownloadClient(),
            ProductionOrigin,
            approvedDownloadOrigins ?? new[] { ProductionModelDownloadOrigin },
            modelDeliveryEndpoints ?? BackendModelDeliveryEndpoints,
            allowHttpLoopback: false,
            ownsApiClient: true,
            ownsDownloadClient: true);

    /// <summary>staging 专用：外部账号服务必须显式提供固定 HTTPS 源。</summary>
    public static ProductAccountApi CreateForStaging(
        Uri serviceOrigin,
        ModelDeliveryEndpoints modelDeliveryEndpoints,
        IEnumerable<Uri>? approvedDownloadOrigins = null)
    {
        // Normalizing first gives CreateHttpClient a BaseAddress with only scheme, host and port,
        // which the constructor compares against the same origin. A null modelDeliveryEndpoints
        // falls back to the default paths. Of the factories here, only this one passes
        // allowHttpLoopback true.
        Uri normalizedOrigin = NormalizeOrigin(serviceOrigin);
        return new ProductAccountApi(
            CreateHttpClient(normalizedOrigin),
            CreatePackageDownloadClient(),
            normalizedOrigin,
            approvedDownloadOrigins ?? new[] { ProductionModelDownloadOrigin },
            modelDeliveryEndpoints ?? BackendModelDeliveryEndpoints,
            allowHttpLoopback: true,
            ownsApiClient: true,
            ownsDownloadClient: true);
    }

    /// <summary>
    /// Token lifetime is anchored to the response's server Date rather than the local clock: with a
    /// Date of 12:00:00 and expires_in 900, the expiry is 12:15:00.
    /// </summary>
    public async Task<AccountTokens> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        (BackendTokenPair pair, DateTimeOffset? serverDate) = await SendWithDateAsync<BackendTokenPair>(HttpMethod.Post, "/api/v1/auth/login", request, null, cancellationToken).ConfigureAwait(false);
        // serverDate cannot be null here. SendWithDateAsync returns a BackendTokenPair only after
        // the Date branch succeeds, and that branch requires HasValue; otherwise it throws
        // server_time_unavailable.
        return ToAccountTokens(pair, serverDate!.Value);
    }

    public async Task<RegistrationResponse> RegisterAsync(
        RegisterRequest request,
        CancellationToken cancellationToken)
    {
        // Registration has no Date requirement. Only the status field is checked, and any value
        // other than exactly "registered" is treated as a malformed response.
        RegistrationResponse response = await SendAsync<RegistrationResponse>(
            HttpMethod.Post,
            "/api/v1/auth/register",
            request,
            accessToken: null,
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(response.Status, "registered", StringComparison.Ordinal))
        {
            throw new ProductAccountException(
                "invalid_response",
                "账号服务响应格式无效。");
        }
        return response;
    }

    /// <summary>
    /// Same flow as LoginAsync on the refresh endpoint. A 401 without an error code maps to
    /// authentication_required rather than invalid_credentials, because only the exact login path
    /// is classified as Login.
    /// </summary>
    public async Task<AccountTokens> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken)
    {
        (BackendTokenPair pair, DateTimeOffset? serverDate) = await SendWithDateAsync<BackendTokenPair>(HttpMethod.Post, "/api/v1/auth/refresh", request, null, cancellationToken).ConfigureAwait(false);
        return ToAccountTokens(pair, serverDate!.Value);
    }
    /// <summary>
    /// Revokes by bearer token with no body; the response body is read only to enforce the size and
    /// format limits and to pick up an error code.
    /// </summary>
    public Task LogoutAsync(string accessToken, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "/api/v1/auth/logout", null, accessToken, cancellationToken);

    /// <summary>
    /// Revokes by refresh token in the JSON body and sends no Authorization header. The 32 to 512
    /// character bound is checked locally, so a malformed value never reaches the service.
    /// </summary>
    public async Task LogoutWithRefreshAsync(LogoutRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.RefreshToken) ||
            request.RefreshToken.Length is < 32 or > 512)
        {
            throw new ArgumentException("待撤销账号凭据无效。", nameof(request));
        }
        await SendAsync(HttpMethod.Post, "/api/v1/auth/logout", request, null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Needs a usable Date, because BackendMeResponse is one of the Date-checked types, and
    /// validates the whole response before mapping it. The device list holds only me.Device, marked
    /// as current.
    /// </summary>
    public async Task<ProductProfile> GetProfileAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        BackendMeResponse me = await SendAsync<BackendMeResponse>(
            HttpMethod.Get, "/api/v1/me", null, accessToken, cancellationToken).ConfigureAwait(false);
        ValidateMeResponse(me);
        return new ProductProfile(
            me.User.Id,
            me.User.LoginName,
            me.Device.Id,
            me.User.DeviceLimit,
            1,
            me.Entitlements.Select(ToProductEntitlement).ToArray(),
            new[] { ToProductDevice(me.Device, isCurrent: true) });
    }

    public async Task<ProductDevice[]> GetDevicesAsync(
        string accessToken, CancellationToken cancellationToken)
    {
        // A single invalid entry rejects the whole list instead of being filtered out; the mapping
        // passes isCurrent false for every device.
        BackendDeviceSummary[]? devices = await SendAsync<BackendDeviceSummary[]>(
            HttpMethod.Get, "/api/v1/me/devices", null, accessToken, cancellationToken)
            .ConfigureAwait(false);
        if (devices is null || devices.Any(device => !IsValidDevice(device)))
        {
            throw new ProductAccountException("invalid_response", "账号服务响应格式无效。");
        }
        return devices.Select(device => ToProductDevice(device, isCurrent: false)).ToArray();
    }
    public Task UnbindDeviceAsync(string accessToken, string deviceId, CancellationToken cancellationToken)
    {
        // The id becomes a path segment, so only letters, digits, '-' and '_' are allowed; dots
        // are refused, so a segment such as ".." cannot form.
        if (!IsSafeIdentifier(deviceId, allowDot: false))
            throw new ArgumentException("设备标识无效。", nameof(deviceId));
        return SendAsync(HttpMethod.Delete, $"/api/v1/me/devices/{deviceId}", null, accessToken, cancellationToken);
    }

    public async Task<DeviceKeyRegistrationResponse> RegisterDeviceKeyAsync(
        string accessToken, DeviceKeyRegistrationRequest request, CancellationToken cancellationToken)
    {
        // A success also needs a valid device, a lowercase 64-character SHA-256 hex key hash and a
        // registration time; the result is built from those three values.
        BackendDeviceKeyResponse response = await SendAsync<BackendDeviceKeyResponse>(
            HttpMethod.Put, "/api/v1/me/device-key", request, accessToken, cancellationToken)
            .ConfigureAwait(false);
        if (!IsValidDevice(response.Device) ||
            !IsSha256Hex(response.PublicKeySha256) ||
            !response.Device.PublicKeyRegisteredAt.HasValue)
        {
            throw new ProductAccountException("invalid_response", "账号服务响应格式无效。");
        }
        return new DeviceKeyRegistrationResponse(
            response.Device.Id, response.Device.PublicKeyRegisteredAt.Value, response.PublicKeySha256);
    }

    public async Task<SignedLicenseCapsule> AcquireModelLicenseAsync(
        string accessToken,
        string packageId,
        ModelLicenseRequest request,
        CancellationToken cancellationToken)
    {
        // The package id becomes part of the path, so it may contain only letters, digits, '-',
        // '_' or '.'. The client version is validated before sending because it is compared later
        // against the capsule's minimum version.
        if (!IsSafeIdentifier(packageId, allowDot: true))
        {
            throw new ArgumentException("模型包标识无效。", nameof(packageId));
        }
        ValidateClientVersion(request.ClientVersion);
        SignedLicenseCapsule capsule = await SendAsync<SignedLicenseCapsule>(
            HttpMethod.Post,
            $"/api/v1/models/{packageId}/license",
            request,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // Each check is on form and on agreement with the request. The package id must echo
        // packageId, and there must be 2 to 64 distinct, non-blank artifact ids. The wrapped key
        // must be canonical Base64 of exactly 384 bytes. The signature must be canonical Base64 of
        // 64 bytes (the Ed25519 length), with a key id equal to SigningKeyId. The client version
        // must meet MinimumClientVersion. The three timestamps need only be non-blank strings.
        bool invalid = capsule.SchemaVersion != 1 ||
            !string.Equals(capsule.PackageId, packageId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(capsule.LicenseId) ||
            string.IsNullOrWhiteSpace(capsule.UserId) ||
            string.IsNullOrWhiteSpace(capsule.DeviceId) ||
            !IsSha256Hex(capsule.DevicePublicKeySha256) ||
            !SemanticVersion.IsValid(capsule.PackageVersion) ||
            string.IsNullOrWhiteSpace(capsule.ModelVersion) ||
            capsule.ArtifactIds is null ||
            capsule.ArtifactIds.Length is < 2 or > 64 ||
            capsule.ArtifactIds.Any(string.IsNullOrWhiteSpace) ||
            capsule.ArtifactIds.Distinct(StringComparer.Ordinal).Count() != capsule.ArtifactIds.Length ||
            !IsBase64(capsule.WrappedDekBase64, 384) ||
            !string.Equals(capsule.WrapAlgorithm, "RSA-OAEP-SHA256", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(capsule.IssuedAt) ||
            string.IsNullOrWhiteSpace(capsule.NotBefore) ||
            string.IsNullOrWhiteSpace(capsule.ExpiresAt) ||
            !SemanticVersion.IsValid(capsule.MinimumClientVersion) ||
            !SemanticVersion.IsAtLeast(request.ClientVersion, capsule.MinimumClientVersion) ||
            string.IsNullOrWhiteSpace(capsule.SigningKeyId) ||
            capsule.Signature is null ||
            !string.Equals(capsule.Signature.Algorithm, "Ed25519", StringComparison.Ordinal) ||
            !string.Equals(
                capsule.Signature.KeyId,
                capsule.SigningKeyId,
                StringComparison.Ordinal) ||
            !IsBase64(capsule.Signature.SignatureBase64, 64);
        if (invalid)
        {
            throw new ProductAccountException("invalid_response", "账号服务响应格式无效。");
        }
        return capsule;
    }

    public async Task<ModelPackageDiscoveryResult> GetCurrentModelPackageAsync(
        string accessToken,
        string clientVersion,
        string? entityTag,
        CancellationToken cancellationToken)
    {
        // Validated before the request, so an unparsable version never goes into the query.
        ValidateClientVersion(clientVersion);
        ModelDeliveryEndpoints endpoints = GetModelDeliveryEndpointsOrThrow();
        // The query fixes the channel to internal, the same channel ValidateCurrentPackage later
        // requires, and the version is escaped.
        string path = endpoints.CurrentPackagePath +
            "?channel=internal&client_version=" +
            Uri.EscapeDataString(clientVersion);
        using var request = CreateRequest(HttpMethod.Get, path, null, accessToken);
        // A cached ETag makes this a conditional request; an unparsable tag fails locally with
        // model_package_cache_invalid before anything is sent.
        if (!string.IsNullOrWhiteSpace(entityTag))
        {
            if (!EntityTagHeaderValue.TryParse(entityTag, out EntityTagHeaderValue? tag))
            {
                throw new ProductAccountException("model_package_cache_invalid", "模型包缓存状态无效。");
            }
            request.Headers.IfNoneMatch.Add(tag);
        }
        using HttpResponseMessage response = await apiClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        Report(ProductAccountRequestPhase.ModelCurrent, response.StatusCode);
        // On 304 the body is not read and no descriptor is returned. The ETag falls back to the
        // caller's own tag when the response carries none, so the caller can keep using its cache.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return new ModelPackageDiscoveryResult(
                null,
                response.Headers.ETag?.ToString() ?? entityTag,
                NotModified: true);
        }
        // Read before the status check so that CreateApiException can see the error code in a
        // failure body; this step also refuses redirects and encoded bodies.
        byte[] body = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateApiException(response.StatusCode, body, path);
        }
        // Unlike SendWithDateAsync, this path does no Date calibration. The descriptor is
        // validated against the caller's version before it is returned.
        ModelPackageDescriptor descriptor = FromJson<ModelPackageDescriptor>(body);
        ValidateCurrentPackage(descriptor, clientVersion);
        return new ModelPackageDiscoveryResult(
            descriptor,
            response.Headers.ETag?.ToString(),
            NotModified: false);
    }

    /// <summary>
    /// Each pass first checks whether destination already holds the whole verified package; if it
    /// does, a receipt with attempt 0 comes back without any network call. Otherwise the pass
    /// requests a fresh ticket and downloads from the current stream length. Only failures accepted
    /// by IsRetryableDownloadFailure lead to another pass; others, including cancellation by the
    /// caller, propagate at once.
    /// </summary>
    public async Task<ModelPackageDownloadReceipt> DownloadModelPackageAsync(
        string accessToken,
        string clientVersion,
        ModelPackageDescriptor descriptor,
        Stream destination,
        IProgress<ModelPackageDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        for (int attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
        {
            try
            {
                ModelPackageDownloadReceipt? existing = await TryUseExistingCompletePackageAsync(
                    descriptor, destination, cancellationToken).ConfigureAwait(false);
                if (existing is not null)
                {
                    return existing;
                }
                ModelPackageDownloadTicket ticket = await GetDownloadTicketAsync(
                    accessToken,
                    clientVersion,
                    descriptor,
                    cancellationToken).ConfigureAwait(false);
                return await DownloadWithResumeAsync(
                    descriptor,
                    new Uri(ticket.DownloadUrl),
                    destination,
                    attempt,
                    progress,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsRetryableDownloadFailure(ex, cancellationToken))
            {
                lastError = ex;
                // A partial stream shorter than the package is kept, so the next pass resumes with
                // a Range request; an empty or oversized stream is reset. With SizeBytes 1000, a
                // 400-byte stream is kept and a 1200-byte one is truncated to zero.
                if (destination.Length == 0 || destination.Length > descriptor.SizeBytes)
                {
                    destination.Position = 0;
                    destination.SetLength(0);
                }
            }
        }
        // After the last pass the latest retryable error is rethrown; the fallback exception is
        // reached only if no pass ran.
        throw lastError ?? new ProductAccountException(
            "model_download_unavailable", "模型下载服务暂时不可用。");
    }

    /// <summary>
    /// The ticket must echo the descriptor's package id, size and hash and point to an approved
    /// origin; the descriptor itself is not revalidated here.
    /// </summary>
    private async Task<ModelPackageDownloadTicket> GetDownloadTicketAsync(
        string accessToken,
        string clientVersion,
        ModelPackageDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        ModelDeliveryEndpoints endpoints = GetModelDeliveryEndpointsOrThrow();
        string path = endpoints.DownloadTicketPathTemplate.Replace(
            "{package_id}", descriptor.PackageId, StringComparison.Ordinal);
        (ModelPackageDownloadTicket ticket, DateTimeOffset? serverTime) = await SendWithDateAsync<ModelPackageDownloadTicket>(
            HttpMethod.Post,
            path,
            new ModelPackageDownloadTicketRequest(clientVersion),
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // The this. prefix is required: the deconstructed local named serverTime holds the
        // response Date and hides the field. The clock is read after the response has arrived.
        DateTimeOffset localTime = this.serverTime.GetUtcNow();
        // The Date local is never null here, because ModelPackageDownloadTicket is a Date-checked
        // type in SendWithDateAsync. A ticket that disagrees with the descriptor, has no URL, or
        // expires more than the margin after the server Date is rejected as invalid, and that code
        // is not retried.
        if (!string.Equals(ticket.PackageId, descriptor.PackageId, StringComparison.Ordinal) ||
            ticket.SizeBytes != descriptor.SizeBytes ||
            !string.Equals(ticket.Sha256, descriptor.Sha256, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(ticket.DownloadUrl) ||
            ticket.ExpiresAt > serverTime!.Value + DownloadTicketRefreshMargin)
        {
            throw new ProductAccountException(
                "model_download_ticket_invalid", "模型下载凭据无效或已过期。");
        }
        // A ticket already expired by the provider's clock gets the expired code, which
        // IsRetryableDownloadFailure accepts, so the next pass requests another ticket.
        if (ticket.ExpiresAt <= localTime)
        {
            throw new ProductAccountException(
                "model_download_ticket_expired", "模型下载地址已过期，正在重新取票。");
        }
        // The URL must be absolute, have no user info or fragment, and sit on an approved download
        // origin; otherwise the call fails with model_package_download_url_invalid, which is not
        // retried.
        ValidateDownloadUrl(ticket.DownloadUrl);
        return ticket;
    }

    /// <summary>
    /// Resumes from destination.Length. For SizeBytes 1000 with 400 bytes already written, it asks
    /// for bytes=400-, expects Content-Range bytes 400-999/1000 and a Content-Length of 600, and
    /// appends from position 400.
    /// </summary>
    private async Task<ModelPackageDownloadReceipt> DownloadWithResumeAsync(
        ModelPackageDescriptor descriptor,
        Uri downloadUri,
        Stream destination,
        int attempt,
        IProgress<ModelPackageDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        long resumeOffset = destination.Length;
        destination.Position = resumeOffset;
        // Built directly rather than through CreateRequest, so no Authorization or cache headers
        // are added, and the absolute ticket URL is used as it is.
        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/zip"));
        if (resumeOffset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(resumeOffset, null);
        }
        using HttpResponseMessage response = await downloadClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        Report(ProductAccountRequestPhase.ModelDownload, response.StatusCode);
        int statusCode = (int)response.StatusCode;
        // With auto-redirect off, as CreatePackageDownloadClient sets it, a 3xx arrives here and
        // is refused instead of being followed to a host that was never approved.
        if (statusCode >= 300 && statusCode < 400)
        {
            throw new ProductAccountException(
                "model_download_redirect_rejected", "模型下载安全检查失败。", null, response.StatusCode);
        }
        if (!response.IsSuccessStatusCode)
        {
            throw CreateModelDownloadException(response.StatusCode);
        }
        // Any Content-Encoding is refused so that the byte count and the hash apply to exactly the
        // bytes stored.
        if (response.Content.Headers.ContentEncoding.Count > 0)
        {
            throw new ProductAccountException(
                "model_package_encoding_rejected", "模型包传输编码无效。");
        }
        // A 200 answer to a ranged request means the server sent the whole package, so the partial
        // data is discarded and writing restarts at zero.
        if (resumeOffset > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            destination.Position = 0;
            destination.SetLength(0);
            resumeOffset = 0;
        }
        else if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            // A 206 must be in bytes, start at the requested offset, end at or before the last
            // byte with To not below From, and give a total equal to the descriptor size. Any
            // mismatch fails with model_download_range_invalid, which is not retried.
            ContentRangeHeaderValue? content = response.Content.Headers.ContentRange;
            if (content?.Unit != "bytes" || content.From != resumeOffset ||
                content.Length != descriptor.SizeBytes ||
                content.To is null ||
                (content.To is not null && content.From is not null &&
                 content.To.Value < content.From.Value) ||
                (content.To is not null && content.To.Value >= descriptor.SizeBytes))
            {
                throw new ProductAccountException(
                    "model_download_range_invalid", "模型包断点续传响应无效。");
            }
        }
        else if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            throw new ProductAccountException(
                "model_download_status_invalid", "模型下载响应无效。", null, response.StatusCode);
        }
        // A declared length is optional, but when present it must equal the number of bytes still
        // missing.
        long expectedRemaining = descriptor.SizeBytes - resumeOffset;
        if (response.Content.Headers.ContentLength is long contentLength &&
            contentLength != expectedRemaining)
        {
            throw new ProductAccountException(
                "model_package_size_mismatch", "模型包大小校验失败。");
        }

        await using Stream remote = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        {
            // Reads in 81,920-byte chunks; progress is reported once with the starting offset and
            // then after each chunk.
            byte[] buffer = new byte[81920];
            long downloaded = resumeOffset;
            progress?.Report(new ModelPackageDownloadProgress(
                attempt, MaximumDownloadAttempts, downloaded, descriptor.SizeBytes));
            while (true)
            {
                int read = await remote.ReadAsync(buffer.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                downloaded += read;
                // The count is checked before writing, so excess bytes are never written; the
                // stream is wiped, and the too-large error, which is not retried, ends the
                // download.
                if (downloaded > descriptor.SizeBytes || downloaded > ProductAccountApi.MaximumModelPackageSizeBytes)
                {
                    destination.Position = 0;
                    destination.SetLength(0);
                    throw new ProductAccountException(
                        "model_package_too_large", "模型包大小超出批准范围。");
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
                progress?.Report(new ModelPackageDownloadProgress(
                    attempt, MaximumDownloadAttempts, downloaded, descriptor.SizeBytes));
            }
            // A short body leaves the partial data in place and uses a retryable code, so the next
            // pass resumes where this one stopped.
            if (downloaded != descriptor.SizeBytes)
            {
                throw new ProductAccountException(
                    "model_package_size_mismatch", "模型包下载不完整，将从断点重试。");
            }
            // The hash covers the whole stream, including bytes written in earlier passes; on a
            // mismatch everything is discarded, so the next pass starts from zero.
            if (!await VerifyAndResetPackageHashAsync(
                    descriptor, destination, cancellationToken).ConfigureAwait(false))
            {
                destination.Position = 0;
                destination.SetLength(0);
                throw new ProductAccountException(
                    "model_package_hash_mismatch", "模型包哈希校验失败。");
            }
            // The receipt reports the descriptor's hash in lowercase, which the check above
            // matched without regard to case.
            return new ModelPackageDownloadReceipt(
                downloaded, descriptor.Sha256.ToLowerInvariant(), attempt);
        }
    }
    /// <summary>
    /// Returns a receipt only when the stream already has exactly SizeBytes bytes and they hash to
    /// the descriptor's value. A full-length stream with the wrong hash is wiped; a stream of any
    /// other length is left alone for resuming.
    /// </summary>
    private static async Task<ModelPackageDownloadReceipt?> TryUseExistingCompletePackageAsync(
        ModelPackageDescriptor descriptor,
        Stream destination,
        CancellationToken cancellationToken)
    {
        if (destination.Length != descriptor.SizeBytes)
        {
            return null;
        }
        if (await VerifyAndResetPackageHashAsync(
                descriptor, destination, cancellationToken).ConfigureAwait(false))
        {
            return new ModelPackageDownloadReceipt(
                descriptor.SizeBytes, descriptor.Sha256.ToLowerInvariant(), 0);
        }
        destination.Position = 0;
        destination.SetLength(0);
        return null;
    }

    /// <summary>
    /// Hashes from position 0 and then leaves the position at the end, so later writes append. The
    /// comparison ignores case because Convert.ToHexString returns uppercase.
    /// </summary>
    private static async Task<bool> VerifyAndResetPackageHashAsync(
        ModelPackageDescriptor descriptor,
        Stream destination,
        CancellationToken cancellationToken)
    {
        destination.Position = 0;
        byte[] actual = await SHA256.HashDataAsync(destination, cancellationToken)
            .ConfigureAwait(false);
        destination.Position = destination.Length;
        return string.Equals(
            Convert.ToHexString(actual),
            descriptor.Sha256,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops the Date but still runs the Date check, so for the Date-checked response types an
    /// unusable Date throws even when the caller never uses it.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken) =>
        (await SendWithDateAsync<T>(method, path, body, accessToken, cancellationToken).ConfigureAwait(false)).Value;

    /// <summary>
    /// Shared path for JSON calls: send, report the phase, read the bounded body, map any failure,
    /// parse the body, then handle the Date header.
    /// </summary>
    private async Task<(T Value, DateTimeOffset? Date)> SendWithDateAsync<T>(
        HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
    {
        // The two timestamps bracket the exchange up to the response headers, before the body is
        // read, and are passed along with the Date to TrySynchronize.
        long requestStarted = serverTime.GetTimestamp();
        using var request = CreateRequest(method, path, body, accessToken);
        using HttpResponseMessage response = await apiClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try { Report(Classify(path), response.StatusCode); } catch { }
        long responseReceived = serverTime.GetTimestamp();
        byte[] responseBody = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateApiException(response.StatusCode, responseBody, path);
        }
        T value = FromJson<T>(responseBody);
        DateTimeOffset? serverDate = response.Headers.Date;
        // The Date counts only if it parsed, appears exactly once, comes with either no Age header
        // or an Age of zero, and TrySynchronize accepts it.
        if (serverDate.HasValue && response.Headers.TryGetValues("Date", out IEnumerable<string>? dates) &&
            dates.Count() == 1 &&
            (!response.Headers.Contains("Age") || response.Headers.Age == TimeSpan.Zero) &&
            this.serverTime.TrySynchronize(serverDate.Value, requestStarted, responseReceived))
        {
            // 服务器生成的权威Date只在请求-响应区间内参与校准，不改变业务响应内容。
        }
        else if (typeof(T) == typeof(BackendTokenPair) ||
            typeof(T) == typeof(BackendMeResponse) ||
            typeof(T) == typeof(ModelPackageDownloadTicket) ||
            typeof(T) == typeof(SignedLicenseCapsule))
        {
            // For token, profile, ticket and license responses an unusable Date is fatal even
            // though the request succeeded on the server, and the parsed body is discarded. Other
            // types return with the Date, which may be null.
            throw new ProductAccountException(
                "server_time_unavailable", "暂时无法校准服务器时间，请稍后重试。");
        }
        return (value, serverDate);
    }

    public Task<UserPresentationProfile> GetUserPresentationAsync(
        string accessToken,
        CancellationToken cancellationToken) =>
        SendAsync<UserPresentationProfile>(
            HttpMethod.Get,
            "/api/v1/me/profile",
            null,
            accessToken,
            cancellationToken);

    public async Task<UserPresentationProfile> SaveUserPresentationAsync(
        string accessToken,
        UserPresentationProfile profile,
        CancellationToken cancellationToken)
    {
        // The normalized profile is the value that is both validated and sent; a local failure
        // throws with status 422 and no request is made.
        UserPresentationProfile normalized = UserPresentationRules.Normalize(profile);
        string? validationError = UserPresentationRules.Validate(normalized);
        if (validationError is not null)
        {
            throw new ProductAccountException(
                "profile_invalid",
                validationError,
                null,
                System.Net.HttpStatusCode.UnprocessableEntity);
        }

        return await SendAsync<UserPresentationProfile>(
            HttpMethod.Put,
            "/api/v1/me/profile",
            normalized,
            accessToken,
            cancellationToken).ConfigureAwait(false);
    }

    public Task<PublicUserPresentation> GetPublicUserPresentationAsync(
        string accessToken,
        string userId,
        CancellationToken cancellationToken)
    {
        // Parsing and then formatting with "D" sends the canonical lowercase hyphenated form, so a
        // GUID written with braces reaches the same path.
        if (!Guid.TryParse(userId, out Guid userGuid))
        {
            throw new ArgumentException("用户标识无效。", nameof(userId));
        }
        return SendAsync<PublicUserPresentation>(
            HttpMethod.Get,
            $"/api/v1/users/{userGuid:D}/profile",
            null,
            accessToken,
            cancellationToken);
    }

    public async Task<FeedbackReceipt> SubmitFeedbackAsync(
        string accessToken,
        FeedbackSubmission submission,
        CancellationToken cancellationToken)
    {
        // Arguments and the submission are checked before any network work. The 30-second limit is
        // linked to the caller's token, so either one can cancel both the send and the body read.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken, nameof(accessToken));
        ArgumentNullException.ThrowIfNull(submission, nameof(submission));
        submission.Validate();

        using CancellationTokenSource timeoutSource =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(30));
        using HttpRequestMessage request = CreateRequest(
            HttpMethod.Post,
            "/api/v1/feedback",
            submission,
            accessToken);
        using HttpResponseMessage response = await apiClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeoutSource.Token).ConfigureAwait(false);
        // No diagnostic phase is reported for this call. The body is read before the 429 check, so
        // the redirect, encoding and size rules apply first.
        byte[] body = await ReadBoundedAsync(response, timeoutSource.Token).ConfigureAwait(false);
        // Rate limiting gets its own code and carries the parsed Retry-After delay, which may be
        // null.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            throw new ProductAccountException(
                "feedback_rate_limited",
                "反馈提交过于频繁，请稍后重试。",
                null,
                response.StatusCode,
                GetRetryAfter(response));
        }
        if (!response.IsSuccessStatusCode)
        {
            throw CreateApiException(response.StatusCode, body, "/api/v1/feedback");
        }
        // Only a 201 with a JSON media type counts as accepted; any other 2xx, such as 200, is
        // treated as unconfirmed.
        if (response.StatusCode != System.Net.HttpStatusCode.Created ||
            !string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "application/json",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ProductAccountException(
                "feedback_invalid_response",
                "无法确认反馈是否提交成功，重试时会沿用原提交标识。");
        }

        FeedbackReceipt receipt = FromJson<FeedbackReceipt>(body);
        // The receipt must have a non-empty GUID id, echo the submitted SubmissionId, report
        // status "new", and carry a non-default creation time with a zero UTC offset.
        if (!Guid.TryParse(receipt.Id, out Guid receiptId) ||
            receiptId == Guid.Empty ||
            receipt.SubmissionId != submission.SubmissionId ||
            receipt.Status != "new" ||
            receipt.CreatedAt == default ||
            receipt.CreatedAt.Offset != TimeSpan.Zero)
        {
            throw new ProductAccountException(
                "feedback_invalid_response",
                "无法确认反馈是否提交成功，重试时会沿用原提交标识。");
        }
        return receipt;
    }

    /// <summary>
    /// Uses the delta form when it is present; otherwise it takes the HTTP date minus the local UTC
    /// clock. A date in the past becomes zero, and a missing or unparsable header gives null. For
    /// example, a date 10 seconds ago yields TimeSpan.Zero.
    /// </summary>
    private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string>? values) &&
            RetryConditionHeaderValue.TryParse(values.FirstOrDefault(), out RetryConditionHeaderValue? value))
        {
            TimeSpan? result = value.Delta ?? value.Date - DateTimeOffset.UtcNow;
            return result is { } delay ? delay < TimeSpan.Zero ? TimeSpan.Zero : delay : null;
        }
        return null;
    }

    /// <summary>
    /// The token may be null or blank, in which case CreateRequest sends no Authorization header.
    /// </summary>
    public Task<SeasonChatSnapshot> PulseChatAsync(
        string? token,
        SeasonChatStateWrite state,
        CancellationToken cancellationToken) =>
        SendAsync<SeasonChatSnapshot>(
            HttpMethod.Post,
            "/api/v1/season-chat/pulse",
            state,
            token,
            cancellationToken);

    public Task<SeasonChatMessage> SendChatAsync(
        string token,
        SeasonChatMessageWrite message,
        CancellationToken cancellationToken) =>
        SendAsync<SeasonChatMessage>(
            HttpMethod.Post,
            "/api/v1/season-chat/messages",
            message,
            token,
            cancellationToken);

    public Task DisconnectChatAsync(
        string token,
        SeasonChatStateWrite state,
        CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            "/api/v1/season-chat/disconnect",
            state,
            token,
            cancellationToken);

    public Task ReadChatMentionAsync(
        string token,
        string connectionId,
        string messageId,
        CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Post,
            "/api/v1/season-chat/mentions/read",
            new
            {
                connection_id = connectionId,
                message_id = messageId,
            },
            token,
            cancellationToken);

    /// <summary>
    /// The catalog id is escaped into the query string, so reserved characters in it cannot add
    /// extra parameters.
    /// </summary>
    public Task<SeasonProgressSnapshot> GetSeasonProgressAsync(
        string token,
        string catalogId,
        CancellationToken cancellationToken) =>
        SendAsync<SeasonProgressSnapshot>(
            HttpMethod.Get,
            "/api/v1/me/season-progress?catalog_id=" + Uri.EscapeDataString(catalogId),
            null,
            token,
            cancellationToken);

    /// <summary>
    /// A 409 whose error.code is progress_conflict is a normal outcome, and its body is parsed and
    /// returned as the result. Any other failure throws the exception already built from the body,
    /// and a 2xx result must carry no Error.
    /// </summary>
    public async Task<SeasonProgressResult> WriteSeasonProgressAsync(
        string token,
        SeasonProgressWrite operation,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = CreateRequest(
            HttpMethod.Post,
            "/api/v1/me/season-progress/operations",
            operation,
            token);
        using HttpResponseMessage response = await apiClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        byte[] body = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ProductAccountException exception = CreateApiException(
                response.StatusCode,
                body,
                "/api/v1/me/season-progress/operations");
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                using JsonDocument document = JsonDocument.Parse(body);
                // A 409 body that is not valid JSON makes JsonDocument.Parse throw a JsonException
                // rather than a ProductAccountException.
                if (document.RootElement.TryGetProperty("error", out JsonElement error) &&
                    error.TryGetProperty("code", out JsonElement code) &&
                    code.GetString() == "progress_conflict")
                {
                    return FromJson<SeasonProgressResult>(body);
                }
            }
            throw exception;
        }
        SeasonProgressResult result = FromJson<SeasonProgressResult>(body);
        if (result.Error is not null)
        {
            throw new ProductAccountException("invalid_response", "任务进度响应无效。");
        }
        return result;
    }

    public Task<UserPresentationProfile> SavePresentationFieldsAsync(
        string token, UserPresentationFields fields, CancellationToken cancellationToken) =>
        SendAsync<UserPresentationProfile>(
            HttpMethod.Put,
            "/api/v1/me/profile/presentation",
            fields,
            token,
            cancellationToken);

    public Task<UserGameIdentity> SaveGameIdentityAsync(
        string token, UserGameIdentity identity, CancellationToken cancellationToken) =>
        SendAsync<UserGameIdentity>(
            HttpMethod.Put,
            "/api/v1/me/profile/game-id",
            identity,
            token,
            cancellationToken);

    /// <summary>
    /// Variant with no result: the response is read only to enforce the limits and to build an
    /// error, and no Date is checked.
    /// </summary>
    private async Task SendAsync(
        HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, body, accessToken);
        using HttpResponseMessage response = await apiClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try { Report(Classify(path), response.StatusCode); } catch { }
        byte[] responseBody = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateApiException(response.StatusCode, responseBody, path);
        }
    }

    /// <summary>
    /// Paths are relative and resolve against apiClient.BaseAddress, and no-cache and no-store go
    /// out on every request. The body is serialized by its runtime type, so an object passed in as
    /// object keeps all of its own properties.
    /// </summary>
    private HttpRequestMessage CreateRequest(
        HttpMethod method, string path, object? body, string? accessToken)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // A blank token leaves out the header entirely rather than sending an empty Bearer value.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(
                body, body.GetType(), mediaType: null, options: StrictJson.SerializerOptions);
        }
        return request;
    }

    /// <summary>
    /// Applies the response rules for the account client: no redirect other than 304, no content
    /// encoding, and at most 1 MiB whether or not a Content-Length is given.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        int statusCode = (int)response.StatusCode;
        if (statusCode >= 300 && statusCode < 400 &&
            response.StatusCode != System.Net.HttpStatusCode.NotModified)
        {
            throw new ProductAccountException(
                "redirect_rejected", "账号服务安全检查失败。");
        }
        if (response.Content.Headers.ContentEncoding.Count > 0)
        {
            throw new ProductAccountException(
                "encoding_rejected", "账号服务安全检查失败。");
        }
        if (response.Content.Headers.ContentLength is long length &&
            length > MaximumResponseBytes)
        {
            throw new ProductAccountException(
                "response_too_large", "账号服务响应过大。");
        }
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[81920];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return buffer.ToArray();
            }
            // Checked before writing. With 1,040,000 bytes buffered, a further 81,920-byte read
            // makes 1,121,920, which is over the cap, so it throws; a body of exactly 1,048,576
            // bytes is accepted.
            if (buffer.Length + read > MaximumResponseBytes)
            {
                throw new ProductAccountException(
                    "response_too_large", "账号服务响应过大。");
            }
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// StrictJson.ValidateNoDuplicateProperties runs before deserializing, and a JsonException from
    /// either step becomes invalid_response. A body of JSON null throws the empty-response
    /// exception, which is not a JsonException and passes straight through.
    /// </summary>
    private static T FromJson<T>(byte[] body)
    {
        try
        {
            StrictJson.ValidateNoDuplicateProperties(body);
            return JsonSerializer.Deserialize<T>(body, StrictJson.SerializerOptions) ??
                throw new ProductAccountException("invalid_response", "账号服务返回为空。");
        }
        catch (JsonException ex)
        {
            throw new ProductAccountException(
                "invalid_response", "账号服务响应格式无效。", ex);
        }
    }

    /// <summary>
    /// When the body holds an error envelope with a non-blank code, that code is kept and paired
    /// with a local message, and the server's own text is not used. An empty or unparsable body
    /// falls back to the HTTP status.
    /// </summary>
    private static ProductAccountException CreateApiException(
        System.Net.HttpStatusCode status, byte[] body, string path)
    {
        AccountRequestKind requestKind = ClassifyKnownAccountRequest(path);
        try
        {
            StrictJson.ValidateNoDuplicateProperties(body);
            ApiErrorEnvelope? envelope = JsonSerializer.Deserialize<ApiErrorEnvelope>(
                body, StrictJson.SerializerOptions);
            if (envelope?.Error is not null && !string.IsNullOrWhiteSpace(envelope.Error.Code))
            {
            return new ProductAccountException(
                envelope.Error.Code,
                LocalizedAccountMessage(
                    envelope.Error.Code,
                    requestKind,
                    status),
                    null,
                    status);
            }
        }
        catch (JsonException)
        {
            // 错误主体异常时继续使用稳定HTTP状态映射。
        }
        // Status fallback: a 401 means bad credentials only for the exact login path, a 422 gets a
        // message for its request kind, 429 and 5xx get service codes, and every other status
        // becomes request_failed.
        return status switch
        {
            System.Net.HttpStatusCode.Unauthorized => new ProductAccountException(
                requestKind == AccountRequestKind.Login
                    ? "invalid_credentials"
                    : "authentication_required",
                requestKind == AccountRequestKind.Login
                    ? "账号或密码不正确。"
                    : "登录状态已失效，请重新登录。",
                null,
                status),
            System.Net.HttpStatusCode.UnprocessableEntity => new ProductAccountException(
                "request_validation_failed",
                LocalizedValidationFailure(requestKind),
                null,
                status),
            System.Net.HttpStatusCode.TooManyRequests => new ProductAccountException(
                "rate_limited", "请求过于频繁，请稍后重试。", null, status),
            _ when (int)status >= 500 => new ProductAccountException(
                "service_unavailable", "账号服务暂时不可用，请稍后重试。", null, status),
            _ => new ProductAccountException(
                "request_failed", "请求未完成，请稍后重试。", null, status)
        };
    }

    /// <summary>
    /// A 403 is mapped to the expired-ticket code, which is retryable, so DownloadModelPackageAsync
    /// fetches a new ticket; a 401 maps to a code that is not retried.
    /// </summary>
    private static ProductAccountException CreateModelDownloadException(
        System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.Unauthorized => new ProductAccountException(
            "model_download_cdn_unauthorized", "模型下载凭据未被对象存储接受。", null, status),
        System.Net.HttpStatusCode.Forbidden => new ProductAccountException(
            "model_download_ticket_expired", "模型下载地址已过期，正在重新取票。", null, status),
        System.Net.HttpStatusCode.NotFound => new ProductAccountException(
            "model_download_not_found", "模型密文包尚未同步到下载服务。", null, status),
        System.Net.HttpStatusCode.TooManyRequests => new ProductAccountException(
            "model_download_rate_limited", "模型下载服务繁忙，请稍后重试。", null, status),
        _ when (int)status >= 500 => new ProductAccountException(
            "model_download_unavailable", "模型下载服务暂时不可用。", null, status),
        _ => new ProductAccountException(
            "model_download_failed", "模型下载未完成，请重试。", null, status)
    };

    /// <summary>
    /// Several server codes share one message. An unknown code takes its message from the status
    /// and request kind, and a 401 on login is still shown as bad credentials.
    /// </summary>
    private static string LocalizedAccountMessage(
        string code,
        AccountRequestKind requestKind,
        System.Net.HttpStatusCode status) => code switch
    {
        "invalid_credentials" => "账号或密码不正确。",
        "profile_content_rejected" =>
            "昵称、游戏 ID 或身份介绍包含不允许使用的内容，请修改后重试。",
        "profile_invalid" => "个人资料格式不符合要求，请检查昵称和身份介绍。",
        "profile_not_found" => "该用户的公开资料暂不可用。",
        "registration_denied" or "username_taken" or "login_name_unavailable" =>
            "该账号无法注册。",
        "password_too_weak" or "weak_password" => "密码强度不符合要求。",
        "auth_rate_limited" or "rate_limited" or "model_download_rate_limited" or
            "model_license_rate_limited" => "请求过于频繁，请稍后重试。",
        "device_limit_reached" => "设备数量已达上限，请先解绑旧设备。",
        "device_revoked" => "当前设备已被撤销。",
        "principal_inactive" => "当前设备或账号已不可用。",
        "device_key_required" or "device_public_key_invalid" => "当前设备密钥无效，请重新登记。",
        "model_use_not_entitled" or "entitlement_required" => "当前账号没有有效的模型授权。",
        "client_upgrade_required" => "客户端版本过低，请更新后重试。",
        "model_package_unavailable" => "当前没有可用的模型包。",
        "request_validation_failed" => LocalizedValidationFailure(requestKind),
        _ when status == System.Net.HttpStatusCode.Unauthorized &&
            requestKind == AccountRequestKind.Login => "账号或密码不正确。",
        _ when status == System.Net.HttpStatusCode.Unauthorized => "登录状态已失效，请重新登录。",
        _ when status == System.Net.HttpStatusCode.UnprocessableEntity =>
            LocalizedValidationFailure(requestKind),
        _ => "请求未完成，请稍后重试。"
    };

    private static string LocalizedValidationFailure(AccountRequestKind requestKind) =>
        requestKind switch
        {
            AccountRequestKind.Login => "登录信息格式无效，请检查账号和密码。",
            AccountRequestKind.Registration => "注册信息未通过校验，请检查账号和密码格式。",
            _ => "提交内容不符合服务要求，请检查后重试。"
        };

    /// <summary>
    /// Exact match only, so a path with a query or any other form counts as General.
    /// </summary>
    private static AccountRequestKind ClassifyKnownAccountRequest(string path) => path switch
    {
        "/api/v1/auth/login" => AccountRequestKind.Login,
        "/api/v1/auth/register" => AccountRequestKind.Registration,
        _ => AccountRequestKind.General
    };

    private enum AccountRequestKind
    {
        General,
        Login,
        Registration,
    }

    private ModelDeliveryEndpoints GetModelDeliveryEndpointsOrThrow() =>
        modelDeliveryEndpoints ?? throw new ProductAccountException(
            "model_delivery_contract_pending",
            "staging模型发现与下载取票接口尚未配置。");

    private static Uri NormalizeOrigin(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        if (!origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(origin.UserInfo) || !string.IsNullOrEmpty(origin.Query) ||
            !string.IsNullOrEmpty(origin.Fragment) || origin.AbsolutePath != "/")
        {
            throw new ArgumentException("账号服务源必须是无路径、无凭据的 HTTPS 地址。", nameof(origin));
        }
        // GetLeftPart drops the default port 443 but keeps an explicit non-default port, so
        // origins on other ports stay distinct.
        return new Uri(origin.GetLeftPart(UriPartial.Authority));
    }

    private static ModelDeliveryEndpoints NormalizeModelDeliveryEndpoints(
        ModelDeliveryEndpoints endpoints)
    {
        ValidateModelDeliveryPath(
            endpoints.CurrentPackagePath,
            "模型发现接口路径无效。");
        ValidateModelDeliveryPath(
            endpoints.DownloadTicketPathTemplate,
            "模型下载取票接口路径无效。",
            "{package_id}");
        return endpoints;
    }

    private static void ValidateModelDeliveryPath(
        string path,
        string message,
        string? requiredToken = null)
    {
        // A path must start with a single slash, contain no query, fragment or "..", and must not
        // parse as an absolute non-file URI. IsFile is allowed because a rooted path such as /api
        // can parse as a file URI on some platforms.
        if (string.IsNullOrWhiteSpace(path) ||
            !path.StartsWith("/", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path.Contains('?') || path.Contains('#') ||
            path.Contains("..", StringComparison.Ordinal) ||
            (Uri.TryCreate(path, UriKind.Absolute, out Uri? absolute) && !absolute.IsFile))
        {
            throw new ArgumentException(message);
        }
        // The placeholder must appear exactly once: an absent token gives IndexOf -1, and two
        // copies make IndexOf and LastIndexOf differ.
        if (requiredToken is not null &&
            (path.IndexOf(requiredToken, StringComparison.Ordinal) < 0 ||
             path.IndexOf(requiredToken, StringComparison.Ordinal) !=
                path.LastIndexOf(requiredToken, StringComparison.Ordinal)))
        {
            throw new ArgumentException(message);
        }
    }

    /// <summary>
    /// Compares only scheme, host and port; paths are ignored, and a URI with user info never
    /// matches.
    /// </summary>
    private static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port &&
        string.IsNullOrEmpty(left.UserInfo) && string.IsNullOrEmpty(right.UserInfo);

    private Uri ValidateDownloadUrl(string value)
    {
        // The query string is not restricted; only user info, fragment and origin are checked.
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out Uri? resolved) ||
            !string.IsNullOrEmpty(resolved.UserInfo) ||
            !string.IsNullOrEmpty(resolved.Fragment) ||
            !approvedDownloadOrigins.Any(origin => SameOrigin(resolved, origin)))
        {
            throw new ProductAccountException(
                "model_package_download_url_invalid", "模型包下载地址无效。");
        }
        return resolved;
    }

    private static Uri[] NormalizeDownloadOrigins(
        IEnumerable<Uri> origins,
        bool allowHttpLoopback)
    {
        var result = new List<Uri>();
        foreach (Uri origin in origins)
        {
            bool httpsOrigin = origin is not null &&
                origin.Scheme == Uri.UriSchemeHttps && origin.Port == 443;
            // Loopback HTTP仅用于staging内部测试隧道；生产构造永远拒绝。
            bool localTestOrigin = origin is not null && allowHttpLoopback &&
                origin.Scheme == Uri.UriSchemeHttp &&
                origin.Host == "127.0.0.1";
            if (origin is null || !origin.IsAbsoluteUri ||
                !string.IsNullOrEmpty(origin.UserInfo) ||
                !string.IsNullOrEmpty(origin.Query) ||
                !string.IsNullOrEmpty(origin.Fragment) ||
                origin.AbsolutePath != "/" ||
                (!httpsOrigin && !localTestOrigin))
            {
                throw new ArgumentException(
                    "模型下载源必须是批准的HTTPS 443源；内部测试只额外允许127.0.0.1 HTTP隧道。",
                    nameof(origins));
            }
            // Origins are reduced to scheme, host and port and de-duplicated with SameOrigin, so
            // listing the same origin twice has no effect.
            Uri normalized = new(origin.GetLeftPart(UriPartial.Authority));
            if (!result.Any(existing => SameOrigin(normalized, existing)))
            {
                result.Add(normalized);
            }
        }
        // An empty list is refused, because no ticket URL could then pass ValidateDownloadUrl.
        if (result.Count == 0)
        {
            throw new ArgumentException("至少需要一个批准的模型下载源。", nameof(origins));
        }
        return result.ToArray();
    }

    private static void ValidateCurrentPackage(ModelPackageDescriptor descriptor, string clientVersion)
    {
        // Checked first, so a valid but too-high minimum version gets the specific upgrade error
        // instead of the generic descriptor error.
        if (SemanticVersion.IsValid(descriptor.MinimumClientVersion) &&
            !SemanticVersion.IsAtLeast(clientVersion, descriptor.MinimumClientVersion))
        {
            throw new ProductAccountException(
                "client_upgrade_required",
                $"当前模型要求客户端 {descriptor.MinimumClientVersion} 或更高版本，请升级客户端。");
        }
        // The descriptor must be for the internal channel, name a safe package id and at least one
        // distinct, safe artifact id, give a size from 1 byte to 256 MiB, and carry a lowercase
        // hex SHA-256.
        if (!string.Equals(descriptor.Channel, "internal", StringComparison.Ordinal) ||
            !IsSafeIdentifier(descriptor.PackageId, allowDot: true) ||
            !SemanticVersion.IsValid(descriptor.PackageVersion) ||
            string.IsNullOrWhiteSpace(descriptor.ModelVersion) ||
            descriptor.ArtifactIds is null || descriptor.ArtifactIds.Length == 0 ||
            descriptor.ArtifactIds.Any(artifactId => !IsSafeIdentifier(artifactId, allowDot: true)) ||
            descriptor.ArtifactIds.Distinct(StringComparer.Ordinal).Count() !=
                descriptor.ArtifactIds.Length ||
            !SemanticVersion.IsValid(descriptor.MinimumClientVersion) ||
            descriptor.SizeBytes <= 0 ||
            descriptor.SizeBytes > ProductAccountApi.MaximumModelPackageSizeBytes ||
            !IsSha256Hex(descriptor.Sha256))
        {
            throw new ProductAccountException(
                "model_package_descriptor_invalid", "模型包发布信息无效。");
        }
    }
    private static void ValidateClientVersion(string value)
    {
        if (!SemanticVersion.IsValid(value))
        {
            throw new ProductAccountException("client_version_invalid", "客户端版本无效。");
        }
    }

    /// <summary>
    /// Requires exactly 64 characters of lowercase hex; any uppercase digit fails.
    /// </summary>
    private static bool IsSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(static c =>
            (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));

    /// <summary>
    /// Round-tripping the decoded bytes rejects input that FromBase64String would otherwise
    /// tolerate, such as embedded whitespace. Null is treated as empty and fails the length check.
    /// </summary>
    private static bool IsBase64(string? value, int expectedBytes)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(value ?? string.Empty);
            return bytes.Length == expectedBytes &&
                string.Equals(Convert.ToBase64String(bytes), value, StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static AccountTokens ToAccountTokens(
        BackendTokenPair pair, DateTimeOffset issuedAt)
    {
        // The token type is compared without regard to case, so both Bearer and bearer pass, and a
        // lifetime of zero or less is rejected.
        if (string.IsNullOrWhiteSpace(pair.AccessToken) ||
            string.IsNullOrWhiteSpace(pair.RefreshToken) ||
            !string.Equals(pair.TokenType, "bearer", StringComparison.OrdinalIgnoreCase) ||
            pair.ExpiresIn <= 0)
        {
            throw new ProductAccountException("invalid_response", "账号服务响应格式无效。");
        }
        return new AccountTokens(
            pair.AccessToken, pair.RefreshToken, issuedAt.AddSeconds(pair.ExpiresIn));
    }

    private static void ValidateMeResponse(BackendMeResponse me)
    {
        // An entitlement may be open-ended, but when ValidUntil is set it must be strictly after
        // ValidFrom.
        if (me.User is null || me.Device is null || me.Scopes is null ||
            me.Entitlements is null ||
            string.IsNullOrWhiteSpace(me.User.Id) ||
            string.IsNullOrWhiteSpace(me.User.LoginName) ||
            string.IsNullOrWhiteSpace(me.User.Status) || me.User.DeviceLimit <= 0 ||
            !IsValidDevice(me.Device) ||
            me.Scopes.Any(string.IsNullOrWhiteSpace) ||
            me.Entitlements.Any(entitlement =>
                entitlement is null ||
                string.IsNullOrWhiteSpace(entitlement.Feature) ||
                string.IsNullOrWhiteSpace(entitlement.Channel) ||
                string.IsNullOrWhiteSpace(entitlement.Status) ||
                (entitlement.ValidUntil is { } validUntil &&
                 validUntil <= entitlement.ValidFrom)))
        {
            throw new ProductAccountException("invalid_response", "账号服务响应格式无效。");
        }
    }

    /// <summary>
    /// A device whose last-seen time is earlier than its first-seen time is treated as malformed;
    /// equal times pass.
    /// </summary>
    private static bool IsValidDevice(BackendDeviceSummary? device) =>
        device is not null &&
        !string.IsNullOrWhiteSpace(device.Id) &&
        !string.IsNullOrWhiteSpace(device.Status) &&
        device.LastSeenAt >= device.FirstSeenAt;

    private static ProductDevice ToProductDevice(BackendDeviceSummary device, bool isCurrent)
    {
        // A blank display name is replaced with a fixed placeholder, and this mapping always
        // leaves the installation id empty.
        string name = string.IsNullOrWhiteSpace(device.DisplayName) ? "未命名设备" : device.DisplayName;
        return new ProductDevice(
            device.Id,
            name,
            InstallationId: string.Empty,
            device.Status,
            isCurrent,
            device.LastSeenAt);
    }

    private static ProductEntitlement ToProductEntitlement(BackendEntitlementSummary entitlement) =>
        new(entitlement.Feature, entitlement.Channel, entitlement.Status,
            entitlement.ValidFrom, entitlement.ValidUntil);

    /// <summary>
    /// char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII; dots are allowed
    /// only when allowDot is true.
    /// </summary>
    private static bool IsSafeIdentifier(string? value, bool allowDot)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            value.All(c => char.IsLetterOrDigit(c) ||
                c is '-' or '_' || (allowDot && c == '.'));
    }

    /// <summary>
    /// Timeouts and transport failures are retried, but an OperationCanceledException caused by the
    /// caller's own token is not. A ProductAccountException is retried only for the listed codes or
    /// a 408 status.
    /// </summary>
    private static bool IsRetryableDownloadFailure(
        Exception exception, CancellationToken cancellationToken) => exception switch
    {
        OperationCanceledException when !cancellationToken.IsCancellationRequested => true,
        HttpRequestException => true,
        ProductAccountException error when error.Code is
            "model_download_ticket_expired" or
            "model_download_rate_limited" or
            "model_download_unavailable" or
            "model_package_hash_mismatch" or
            "model_package_size_mismatch" => true,
        ProductAccountException { StatusCode: System.Net.HttpStatusCode.RequestTimeout } => true,
        _ => false
    };

    private static Exception MapDownloadTransportFailure(
        Exception exception, CancellationToken cancellationToken) => exception switch
    {
        OperationCanceledException when cancellationToken.IsCancellationRequested => exception,
        HttpRequestException or TaskCanceledException => new ProductAccountException(
            "model_download_unavailable",
            "模型下载服务暂时不可用。",
            null,
            System.Net.HttpStatusCode.ServiceUnavailable),
        _ => exception
    };

    /// <summary>
    /// Turns off redirects, automatic decompression, cookies and default credentials, so
    /// ReadBoundedAsync sees raw responses and no ambient state is sent. The 5-minute timeout
    /// surfaces as a cancellation.
    /// </summary>
    private static HttpClient CreateHttpClient(Uri origin)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseCookies = false,
            UseDefaultCredentials = false
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = origin,
            Timeout = TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// Has no BaseAddress, so only absolute ticket URLs can be requested. Redirects and
    /// decompression are off as for the account client, but cookies keep the handler's default.
    /// </summary>
    private static HttpClient CreatePackageDownloadClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            UseDefaultCredentials = false
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
    }

    /// <summary>
    /// Disposes only the clients this object owns; a caller-supplied client without the ownership
    /// flag stays usable afterwards.
    /// </summary>
    public void Dispose()
    {
        if (ownsApiClient)
        {
            apiClient.Dispose();
        }
        if (ownsDownloadClient)
        {
            downloadClient.Dispose();
        }
    }
}
