/*
 * Exercises model package delivery and feedback through ProductAccountSession and
 * ProductAccountApi against two FakeAccountServer instances, one for the account API and one for
 * downloads. EntitledSession logs in and registers a download ticket carrying the random package's
 * size and SHA-256, so the download tests only need to add the /p/pkg-1.zip route on the download
 * fake. Discovery is checked for ETag handling and for the minimum client version. Downloads are
 * checked for resuming, for a package already held whole, and for a hash mismatch. Other tests
 * separate an expired token from a download 401, check the entitlement gate, and cover feedback
 * validation, receipts and rate limiting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using BrineVel.Auth;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.Auth;

public sealed class ModelDeliveryAndFeedbackTests
{
    /// <summary>
    /// 5000 random bytes drawn once per run and shared by every test in the class; the hash below
    /// is always computed from them.
    /// </summary>
    private static readonly byte[] PackageBytes = RandomNumberGenerator.GetBytes(5000);
    /// <summary>
    /// Lower-case hex, the same form the descriptor and the download receipt use.
    /// </summary>
    private static string PackageSha => Convert.ToHexString(SHA256.HashData(PackageBytes)).ToLowerInvariant();

    /// <summary>
    /// Size and hash are parameters so a test can describe the package with any size and hash it
    /// needs.
    /// </summary>
    private static string DescriptorJson(long size, string sha) =>
        $$"""{"channel":"internal","package_id":"pkg-1","package_version":"1.0.0","model_version":"m1","artifact_ids":["art-1","art-2"],"minimum_client_version":"1.0.0","object_size_bytes":{{size}},"object_sha256":"{{sha}}"}""";

    private static async Task<(ProductAccountSession Session, FakeAccountServer Api, FakeAccountServer Cdn)> EntitledSession()
    {
        var cdn = new FakeAccountServer();
        var (session, api, _) = SignedInServer(downloads: cdn);
        await session.LoginAsync("alice", "secret-pass");
        // The ticket's size and hash match PackageBytes, and it expires ten minutes ahead.
        api.On("POST /api/v1/models/pkg-1/download-ticket", (_, _) => ReplyHandler.Json(HttpStatusCode.OK,
            $$"""{"package_id":"pkg-1","object_size_bytes":{{PackageBytes.Length}},"object_sha256":"{{PackageSha}}","download_url":"https://download.coach-service.example/p/pkg-1.zip?sig=1","expires_at":"{{Time(DateTimeOffset.UtcNow.AddMinutes(10))}}"}"""));
        return (session, api, cdn);
    }

    [Fact]
    public async Task Discovery_returns_the_descriptor_then_not_modified_for_its_etag()
    {
        var (session, api, _) = await EntitledSession();
        api.On("GET /api/v1/models/current", (request, _) =>
        {
            // A request carrying the v1 tag gets 304 with no body; any other request gets the full
            // descriptor along with that tag.
            if (request.Headers.IfNoneMatch.Any(tag => tag.Tag == "\"v1\""))
                return new HttpResponseMessage(HttpStatusCode.NotModified);
            var response = ReplyHandler.Json(HttpStatusCode.OK, DescriptorJson(PackageBytes.Length, PackageSha));
            response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            return response;
        });

        var first = await session.GetCurrentModelPackageAsync();
        // The first reply's tag is passed back, so the second request sends If-None-Match "v1".
        var second = await session.GetCurrentModelPackageAsync(first.EntityTag);

        Assert.False(first.NotModified);
        Assert.Equal("pkg-1", first.Package.PackageId);
        Assert.Equal("\"v1\"", first.EntityTag);
        Assert.True(second.NotModified);
        // A 304 reply has no ETag here, so the tag in the result is the one the caller passed in.
        Assert.Equal("\"v1\"", second.EntityTag);
        // The client version comes from the session's construction in SignedInServer and is sent
        // as a query parameter, which route matching ignores.
        Assert.Contains("client_version=1.2.0", api.Requests.Last().Request.RequestUri!.Query);
    }

    [Fact]
    public async Task Discovery_for_an_older_client_asks_for_an_upgrade()
    {
        var (session, api, _) = await EntitledSession();
        api.On("GET /api/v1/models/current", HttpStatusCode.OK,
            DescriptorJson(PackageBytes.Length, PackageSha).Replace("\"minimum_client_version\":\"1.0.0\"", "\"minimum_client_version\":\"2.0.0\""));

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.GetCurrentModelPackageAsync());

        Assert.Equal("client_upgrade_required", error.Code);
    }

    [Fact]
    public async Task Download_resumes_from_the_bytes_already_held_and_checks_the_sha256()
    {
        var (session, _, cdn) = await EntitledSession();
        cdn.On("GET /p/pkg-1.zip", (request, _) =>
        {
            // The fake serves from the offset named in the Range header, here 1000, and sends a
            // Content-Range of 1000-4999/5000.
            var from = (int)request.Headers.Range!.Ranges.Single().From!.Value;
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(PackageBytes[from..]) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, PackageBytes.Length - 1, PackageBytes.Length);
            return response;
        });
        var destination = new MemoryStream();
        // The first 1000 bytes are already held, so only the remaining 4000 should be fetched.
        destination.Write(PackageBytes, 0, 1000);
        // The descriptor is built by hand, so no discovery request is made before the download.
        var descriptor = new ModelPackageDescriptor("internal", "pkg-1", "1.0.0", "m1", ["art-1", "art-2"], "1.0.0", PackageBytes.Length, PackageSha);

        var receipt = await session.DownloadModelPackageAsync(descriptor, destination);

        // The 1000 held bytes plus the 4000 fetched ones must rebuild the whole package.
        Assert.Equal(PackageBytes, destination.ToArray());
        Assert.Equal(PackageSha, receipt.Sha256);
        // Attempt 1 means the single ranged request was enough.
        Assert.Equal(1, receipt.Attempt);
        // The download request carries no bearer token, so the account token is not sent to the
        // download host.
        Assert.Null(cdn.Requests.Single().Request.Headers.Authorization);
    }

    [Fact]
    public async Task Download_already_held_whole_is_verified_and_kept_without_a_request()
    {
        var (session, _, cdn) = await EntitledSession();
        var destination = new MemoryStream();
        // The stream already holds all 5000 bytes.
        destination.Write(PackageBytes);
        var descriptor = new ModelPackageDescriptor("internal", "pkg-1", "1.0.0", "m1", ["art-1", "art-2"], "1.0.0", PackageBytes.Length, PackageSha);

        var receipt = await session.DownloadModelPackageAsync(descriptor, destination);

        Assert.Equal(PackageBytes, destination.ToArray());
        // Attempt 0 with no recorded request shows the held bytes were hashed and accepted without
        // fetching.
        Assert.Equal(0, receipt.Attempt);
        Assert.Empty(cdn.Requests);
    }

    [Fact]
    public async Task Download_whose_bytes_do_not_match_the_sha256_is_refused_and_wiped()
    {
        var (session, _, cdn) = await EntitledSession();
        var corrupt = PackageBytes.ToArray();
        // Flipping every bit of one byte is enough to change the SHA-256.
        corrupt[10] ^= 0xFF;
        // Every request gets the full corrupt body with status 200.
        cdn.On("GET /p/pkg-1.zip", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(corrupt) });
        var destination = new MemoryStream();
        var descriptor = new ModelPackageDescriptor("internal", "pkg-1", "1.0.0", "m1", ["art-1", "art-2"], "1.0.0", PackageBytes.Length, PackageSha);

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.DownloadModelPackageAsync(descriptor, destination));

        Assert.Equal("model_package_hash_mismatch", error.Code);
        // A length of 0 shows the destination was emptied after the mismatch.
        Assert.Equal(0, destination.Length);
        // The download was requested three times, each time failing the hash, before the error was
        // raised.
        Assert.Equal(3, cdn.Requests.Count);
    }

    [Fact]
    public async Task Model_call_refreshes_an_expired_token_once_but_a_cdn_401_is_not_token_expiry()
    {
        var (session, api, cdn) = await EntitledSession();
        // Only the refreshed token access-2 is accepted, so the first discovery call with access-1
        // gets 401 and must succeed after a refresh.
        api.On("GET /api/v1/models/current", (request, _) => request.Headers.Authorization!.Parameter == "access-2"
            ? ReplyHandler.Json(HttpStatusCode.OK, DescriptorJson(PackageBytes.Length, PackageSha))
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        cdn.On("GET /p/pkg-1.zip", (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized));

        var discovered = await session.GetCurrentModelPackageAsync();
        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.DownloadModelPackageAsync(discovered.Package, new MemoryStream()));

        Assert.Equal("pkg-1", discovered.Package.PackageId);
        Assert.Equal("model_download_cdn_unauthorized", error.Code);
        // Exactly one refresh happened; the download's 401 did not start another, and the session
        // stayed signed in.
        Assert.Equal(1, api.Count("POST /api/v1/auth/refresh"));
        Assert.Equal(ProductSessionState.Authenticated, session.Snapshot.State);
    }

    [Fact]
    public async Task Model_calls_are_refused_without_an_entitlement()
    {
        // A revoked entitlement is enough to stop model calls on the client side.
        var (session, api, _) = SignedInServer(Me(entitlementStatus: "revoked"));
        await session.LoginAsync("alice", "secret-pass");

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.GetCurrentModelPackageAsync());

        Assert.Equal("entitlement_required", error.Code);
        // No discovery request reached the server.
        Assert.Equal(0, api.Count("GET /api/v1/models/current"));
    }

    [Theory]
    [InlineData("00000000-0000-0000-0000-000000000000", "bug", "识别结果错误了")]
    [InlineData("5b1f7a52-34a3-4f7e-8d7e-3c2f5f0b9b11", "spam", "识别结果错误了")]
    [InlineData("5b1f7a52-34a3-4f7e-8d7e-3c2f5f0b9b11", "bug", "  短 ")]
    public void Feedback_validation_refuses_bad_submissions(string id, string category, string message)
    {
        Assert.Throws<ArgumentException>(() => FeedbackSubmission.Create(Guid.Parse(id), category, message, "1.2.0"));
    }

    [Fact]
    public async Task Feedback_submit_returns_the_receipt_the_server_confirms()
    {
        var server = new FakeAccountServer();
        // The message has spaces on both sides; the body sent must hold it trimmed.
        var submission = FeedbackSubmission.Create(Guid.NewGuid(), "recognition", "  背包页面识别错了  ", "1.2.0");
        var receiptId = Guid.NewGuid();
        server.On("POST /api/v1/feedback", HttpStatusCode.Created,
            $$"""{"id":"{{receiptId}}","submission_id":"{{submission.SubmissionId}}","status":"new","created_at":"{{Time(DateTimeOffset.UtcNow)}}"}""");
        // The API is called directly with an access token string, with no session and no login.
        using var api = new ProductAccountApi(new HttpClient(server) { BaseAddress = ProductAccountApi.ProductionOrigin });

        var receipt = await api.SubmitFeedbackAsync("access-1", submission, CancellationToken.None);

        Assert.Equal(receiptId.ToString(), receipt.Id);
        using var sent = System.Text.Json.JsonDocument.Parse(server.Requests.Single().Body!);
        Assert.Equal("背包页面识别错了", sent.RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Feedback_rate_limit_carries_retry_after()
    {
        var server = new FakeAccountServer();
        server.On("POST /api/v1/feedback", (_, _) =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            // The 429 reply carries Retry-After as a delay of 30 seconds.
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return response;
        });
        using var api = new ProductAccountApi(new HttpClient(server) { BaseAddress = ProductAccountApi.ProductionOrigin });

        var error = await Assert.ThrowsAsync<ProductAccountException>(() =>
            api.SubmitFeedbackAsync("access-1", FeedbackSubmission.Create(Guid.NewGuid(), "bug", "识别结果错误了", "1.2.0"), CancellationToken.None));

        Assert.Equal("feedback_rate_limited", error.Code);
        // The delay from the header is carried on the exception as RetryAfter.
        Assert.Equal(TimeSpan.FromSeconds(30), error.RetryAfter);
    }
}
