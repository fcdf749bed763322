/*
 * Provides an `HttpMessageHandler` that never touches the network. Each request's body is read as
 * a string, the request and body are recorded in `Sent`, and the reply comes from a delegate the
 * test supplies. Static helpers build JSON or raw-byte responses with the content type set.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace BrineVel.Tests;

/// <summary>Answers each request with the reply the test builds from it; keeps what was sent.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, string, HttpResponseMessage> reply) : HttpMessageHandler
{
    /// <summary>
    /// For replies that depend only on the request, this overload wraps the delegate so it ignores
    /// the body.
    /// </summary>
    public ReplyHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : this((request, _) => reply(request)) { }

    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before the reply is built, so the delegate can inspect it and `Sent`
        // keeps it even after the request's content is disposed; a request without content records
        // "".
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request, body));
        var response = reply(request, body);
        // Links the response back to its request, as a real handler would, so code that reads
        // `response.RequestMessage` sees the request that was sent.
        response.RequestMessage = request;
        return response;
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Reply(string body, string mediaType, HttpStatusCode status = HttpStatusCode.OK) =>
        Reply(Encoding.UTF8.GetBytes(body), mediaType, status);

    /// <summary>
    /// The media type is set on the content headers, where `Content-Type` belongs, instead of on
    /// the response headers.
    /// </summary>
    public static HttpResponseMessage Reply(byte[] body, string mediaType, HttpStatusCode status = HttpStatusCode.OK)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return new HttpResponseMessage(status) { Content = content };
    }
}
