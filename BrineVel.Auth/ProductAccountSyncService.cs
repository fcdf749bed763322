using System.Net.Http.Json;

namespace BrineVel.Auth;

/// <summary>
/// Post-login product-account bootstrap: bounded request-access submission,
/// status polling, and successful sync redemption.
/// </summary>
public sealed class ProductAccountSyncService
{
    /// <summary>
    /// Shared with the caller, not created here, so this service never disposes it; disposing it
    /// would break the caller's other requests.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IAuthSessionStore _sessionStore;
    private readonly SupabaseLoginOptions _options;

    /// <summary>Creates a service sharing the caller's HTTP client and session store.</summary>
    public ProductAccountSyncService(HttpClient httpClient, IAuthSessionStore sessionStore, SupabaseLoginOptions options)
    {
        // Stores the given references without null checks.
        _httpClient = httpClient;
        _sessionStore = sessionStore;
        _options = options;
    }
}
