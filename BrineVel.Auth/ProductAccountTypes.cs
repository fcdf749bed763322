using System.Net;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// The signed-in account's token pair; ExpiresAt is taken from the server's Date, not the local
/// clock.
/// </summary>
public sealed record AccountTokens(
    [property: JsonPropertyName("access_token"), JsonRequired] string AccessToken,
    [property: JsonPropertyName("refresh_token"), JsonRequired] string RefreshToken,
    [property: JsonPropertyName("expires_at"), JsonRequired] DateTimeOffset ExpiresAt);

/// <summary>
/// One published session state. Profile stays set for the entitlement and device states, so only
/// Authenticated counts as signed in for model use.
/// </summary>
public sealed record ProductSessionSnapshot(
    ProductSessionState State,
    ProductProfile? Profile,
    string? Reason,
    DateTimeOffset UpdatedAt)
{
    public bool IsAuthenticated => State == ProductSessionState.Authenticated;
}

/// <summary>
/// Account-service failure. Code is the stable machine code; Message is always chosen locally.
/// </summary>
public sealed class ProductAccountException : Exception
{
    public ProductAccountException(string code, string message, Exception? innerException = null,
        HttpStatusCode? statusCode = null, TimeSpan? retryAfter = null)
        : base(message, innerException)
    {
        Code = code;
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    public string Code { get; }
    public HttpStatusCode? StatusCode { get; }
    public TimeSpan? RetryAfter { get; }
}

/// <summary>Outcome of the recognition gate; Code and Message are null when recognition is allowed.</summary>
public sealed record RecognitionGateDecision(bool Allowed, string? Code, string? Message)
{
    public static RecognitionGateDecision Permit() => new(true, null, null);
}

/// <summary>
/// A finished, hash-checked download. Attempt is 0 when an already complete local copy was reused.
/// </summary>
public sealed record ModelPackageDownloadReceipt(long SizeBytes, string Sha256, int Attempt);

public sealed record ModelPackageDownloadProgress(int Attempt, int MaximumAttempts, long DownloadedBytes, long TotalBytes);

/// <summary>
/// The device key's public half as registered with the account: DER SubjectPublicKeyInfo and its
/// lower-case SHA-256, which licences are bound to.
/// </summary>
public sealed record DevicePublicIdentity(byte[] SubjectPublicKeyInfo, string Sha256);
