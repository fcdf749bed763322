/*
 * Test doubles for the account service. FakeAccountServer is an HttpMessageHandler that records
 * each request and answers from routes keyed by method and path. MemoryTokenStore and
 * MemoryPendingLogoutStore are in-memory stores, and AuthData builds reply JSON and a
 * ProductAccountSession wired to a fake server. SignedInServer registers the login, refresh and
 * /me routes; tests add more routes with On and inspect Requests afterwards.
 */
using System.Net;
using BrineVel.Auth;

namespace BrineVel.Tests.Auth;

/// <summary>Answers account-service requests from routes the test sets; every reply carries a Date.</summary>
internal sealed class FakeAccountServer : HttpMessageHandler
{
    /// <summary>
    /// Keys look like "POST /api/v1/auth/login". Registering the same key again replaces the
    /// earlier responder, which is how tests override SignedInServer's defaults.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, string?, HttpResponseMessage>> _routes = new();
    /// <summary>
    /// Each entry holds the route key, the body read as a string (null when the request has no
    /// content) and the request itself, for header checks.
    /// </summary>
    public List<(string Route, string? Body, HttpRequestMessage Request)> Requests { get; } = new();

    public void On(string route, Func<HttpRequestMessage, string?, HttpResponseMessage> respond) => _routes[route] = respond;
    /// <summary>
    /// The lambda calls ReplyHandler.Json on every request, so each call gets its own response
    /// object.
    /// </summary>
    public void On(string route, HttpStatusCode status, string json) => On(route, (_, _) => ReplyHandler.Json(status, json));
    public int Count(string route) => Requests.Count(r => r.Route == route);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // AbsolutePath leaves out the query string, so a call to
        // /api/v1/models/current?client_version=1.2.0 matches the route "GET
        // /api/v1/models/current".
        var route = request.Method.Method + " " + request.RequestUri!.AbsolutePath;
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((route, body, request));
        // An unknown route is still recorded and answered with 404, so a missing setup shows up as
        // a client error instead of an exception in the fake.
        var response = _routes.TryGetValue(route, out var respond) ? respond(request, body) : new HttpResponseMessage(HttpStatusCode.NotFound);
        // ??= keeps a Date that a responder set itself and adds the current time otherwise.
        response.Headers.Date ??= DateTimeOffset.UtcNow;
        return response;
    }
}

/// <summary>
/// Tokens is settable so a test can preset stored tokens or read what the session saved.
/// </summary>
internal sealed class MemoryTokenStore : IAccountTokenStore
{
    public AccountTokens? Tokens { get; set; }
    public AccountTokens? Load() => Tokens;
    public void Save(AccountTokens tokens) => Tokens = tokens;
    public void Clear() => Tokens = null;
}

/// <summary>
/// Works like MemoryTokenStore for the pending logout record; a null Pending means none is stored.
/// </summary>
internal sealed class MemoryPendingLogoutStore : IPendingLogoutStore
{
    public PendingLogout? Pending { get; set; }
    public PendingLogout? Load() => Pending;
    public void Save(PendingLogout pending) => Pending = pending;
    public void Clear() => Pending = null;
}

internal static class AuthData
{
    /// <summary>
    /// A 40-character refresh token, reused in every Tokens() reply.
    /// </summary>
    public static readonly string Refresh = new('r', 40);
    public const string UserId = "6f1c1f0e-7a51-4d2b-9b55-1d1c3a8e2f10";

    /// <summary>
    /// Formats to whole seconds in UTC with a literal Z, so fractions of a second are dropped.
    /// </summary>
    public static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>
    /// Each token reply lasts 900 seconds. The access value defaults to access-1, and the refresh
    /// route returns access-2 so tests can tell which token a request used.
    /// </summary>
    public static string Tokens(string access = "access-1") =>
        $$"""{"access_token":"{{access}}","refresh_token":"{{Refresh}}","token_type":"bearer","expires_in":900}""";

    public static string Device(string id = "dev-1", string status = "active") =>
        $$"""{"id":"{{id}}","display_name":"PC","status":"{{status}}","first_seen_at":"{{Time(DateTimeOffset.UtcNow.AddDays(-3))}}","last_seen_at":"{{Time(DateTimeOffset.UtcNow)}}","public_key_registered_at":null}""";

    /// <summary>
    /// A /me reply for UserId with one entitlement. Its status, feature and end (validUntilHours
    /// from now) can be set, while the device status comes from Device. The entitlement starts two
    /// days back.
    /// </summary>
    public static string Me(string entitlementStatus = "active", int validUntilHours = 24, string deviceStatus = "active", string feature = "model_use")
    {
        var now = DateTimeOffset.UtcNow;
        return $$"""{"user":{"id":"{{UserId}}","login_name":"alice","status":"active","device_limit":3},"device":{{Device(status: deviceStatus)}},"scopes":["model"],"entitlements":[{"feature":"{{feature}}","channel":"internal","status":"{{entitlementStatus}}","valid_from":"{{Time(now.AddDays(-2))}}","valid_until":"{{Time(now.AddHours(validUntilHours))}}"}]}""";
    }

    /// <summary>A server that logs in, refreshes and serves /me; the session runs on its Date clock.</summary>
    public static (ProductAccountSession Session, FakeAccountServer Server, MemoryTokenStore Tokens) SignedInServer(
        string? me = null, HttpMessageHandler? downloads = null, IPendingLogoutStore? pendingLogout = null)
    {
        var server = new FakeAccountServer();
        server.On("POST /api/v1/auth/login", HttpStatusCode.OK, Tokens());
        server.On("POST /api/v1/auth/refresh", HttpStatusCode.OK, Tokens("access-2"));
        server.On("GET /api/v1/me", HttpStatusCode.OK, me ?? Me());
        var store = new MemoryTokenStore();
        // The HttpClient sends through the fake handler, so requests to the production origin
        // never leave the process.
        var apiClient = new HttpClient(server) { BaseAddress = ProductAccountApi.ProductionOrigin };
        // When a downloads handler is given, model downloads go through a second HttpClient on
        // that handler, so its fake records them apart from the API calls.
        var api = downloads is null
            ? new ProductAccountApi(apiClient)
            : new ProductAccountApi(apiClient, new HttpClient(downloads), ProductAccountApi.ProductionOrigin,
                [ProductAccountApi.ProductionModelDownloadOrigin], ProductAccountApi.BackendModelDeliveryEndpoints, allowHttpLoopback: false);
        // The client version 1.2.0 set here is what discovery sends as client_version and what the
        // minimum_client_version checks compare against.
        return (new ProductAccountSession(api, store, "install-1", "1.2.0", pendingLogoutStore: pendingLogout), server, store);
    }
}
