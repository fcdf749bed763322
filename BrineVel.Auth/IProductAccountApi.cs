/*
 * Account service contract: login, registration and refresh return tokens or responses, while the
 * other calls take an access token to read the profile and devices, unbind a device, register a
 * device key, acquire a model license, and discover or download the current model package.
 */
namespace BrineVel.Auth;

public interface IProductAccountApi
{
	Task<AccountTokens> LoginAsync(LoginRequest request, CancellationToken cancellationToken);
	Task<RegistrationResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken);
	Task<AccountTokens> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken);
	Task LogoutAsync(string accessToken, CancellationToken cancellationToken);
	Task LogoutWithRefreshAsync(LogoutRequest request, CancellationToken cancellationToken);
	Task<ProductProfile> GetProfileAsync(string accessToken, CancellationToken cancellationToken);
	Task<ProductDevice[]> GetDevicesAsync(string accessToken, CancellationToken cancellationToken);
	Task UnbindDeviceAsync(string accessToken, string deviceId, CancellationToken cancellationToken);
	Task<DeviceKeyRegistrationResponse> RegisterDeviceKeyAsync(string accessToken, DeviceKeyRegistrationRequest request, CancellationToken cancellationToken);
	Task<SignedLicenseCapsule> AcquireModelLicenseAsync(string accessToken, string packageId, ModelLicenseRequest request, CancellationToken cancellationToken);
	/// <summary>
	/// The nullable entityTag lets a caller send or omit a previously received tag.
	/// </summary>
	Task<ModelPackageDiscoveryResult> GetCurrentModelPackageAsync(string accessToken, string clientVersion, string? entityTag, CancellationToken cancellationToken);
	/// <summary>
	/// Writes the package into the caller's stream; progress reporting is optional.
	/// </summary>
	Task<ModelPackageDownloadReceipt> DownloadModelPackageAsync(string accessToken, string clientVersion, ModelPackageDescriptor descriptor, Stream destination, IProgress<ModelPackageDownloadProgress>? progress, CancellationToken cancellationToken);
}
