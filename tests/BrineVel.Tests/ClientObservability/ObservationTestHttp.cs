using System.Net;
using BrineVel.ClientObservability;

namespace BrineVel.Tests.ClientObservability;

/// <summary>Answers each request with the reply the test builds from it; keeps what was sent.</summary>
internal sealed class ReplyHandler(Func<HttpRequestMessage, string, HttpResponseMessage> reply) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request, body));
        return reply(request, body);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

internal sealed class TokenAuthentication : IObservationAuthentication
{
    public Task<T> ExecuteAsync<T>(string expectedAccountKey, Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellation) =>
        operation("token-" + expectedAccountKey, cancellation);
}
