using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace BrineVel.Tests.App.Communication;

/// <summary>Answers each request with what the test builds from it.</summary>
internal sealed class CommunicationHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        Task.FromResult(respond(request));

    internal static HttpResponseMessage Reply(string body, string mediaType, HttpStatusCode status = HttpStatusCode.OK) =>
        Reply(Encoding.UTF8.GetBytes(body), mediaType, status);

    internal static HttpResponseMessage Reply(byte[] body, string mediaType, HttpStatusCode status = HttpStatusCode.OK)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return new HttpResponseMessage(status) { Content = content };
    }
}
