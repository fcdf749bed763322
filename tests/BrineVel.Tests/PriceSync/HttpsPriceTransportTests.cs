/*
 * Tests the https price transport against a recording handler. Any path that would leave the
 * pinned origin is refused before anything is sent. Anonymous mode sends no token, and a 401 leads
 * to a single refresh followed by a retry with the new access token, which is stored.
 */
using System.Net;
using BrineVel.PriceSync;

namespace BrineVel.Tests.PriceSync;

public sealed class HttpsPriceTransportTests
{
    private static HttpResponseMessage Ok(string body = "{}") => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    [Theory]
    [InlineData("https://other.example/api/v3/manifest")]
    [InlineData("//other.example/api/v3/manifest")]
    [InlineData("http://api.price-feed.example/api/v3/manifest")]
    [InlineData("https://api.price-feed.example:8443/api/v3/manifest")]
    public async Task OriginPinRefusesAnotherHost(string path)
    {
        var handler = new ReplyHandler(_ => Ok());
        using var transport = new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly, handler);

        // The absolute URL, the protocol-relative URL, plain http and a different port all count
        // as another origin.
        var error = await Assert.ThrowsAsync<PriceSyncException>(() => transport.GetAsync(path, null, 1024, default));

        Assert.Equal("https_origin_required", error.Message);
        // The recording handler saw no request, so the refusal happens before sending.
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task AnonymousModeSendsNoToken()
    {
        var handler = new ReplyHandler(_ => Ok());
        using var transport = new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly, handler);

        // A relative path is resolved against the pinned origin and accepted.
        await transport.GetAsync("api/v3/manifest", null, 1024, default);

        Assert.Null(handler.Sent.Single().Request.Headers.Authorization);
    }

    [Fact]
    public async Task Unauthorized401RefreshesOnceAndRetriesWithNewToken()
    {
        var refresh = new string('r', 40);
        // The refresh endpoint issues a pair with access token "new"; every other request gets 401
        // unless it carries that token.
        var handler = new ReplyHandler(request => request.RequestUri!.AbsolutePath == "/api/v1/auth/refresh"
            ? Ok($$"""{"token_type":"bearer","access_token":"new","refresh_token":"{{new string('n', 40)}}","expires_in":900}""")
            : request.Headers.Authorization?.Parameter == "new" ? Ok() : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var store = new MemoryCredentials(new TokenPair("bearer", "old", refresh, 900));
        using var transport = new HttpsPriceTransport(store, handler);

        var response = await transport.GetAsync("api/v3/manifest", null, 1024, default);

        Assert.Equal(HttpStatusCode.OK, response.Status);
        // Sent[0] is the rejected request, Sent[1] the refresh call with the old refresh token in
        // its body, and the retry follows it.
        Assert.Equal($$"""{"refresh_token":"{{refresh}}"}""", handler.Sent[1].Body);
        Assert.Equal("new", store.Tokens!.AccessToken);
    }
}
