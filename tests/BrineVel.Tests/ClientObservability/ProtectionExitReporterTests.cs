/*
 * Checks that ProtectionExitReporter writes one "<guid>.evt" marker per recorded exit under a
 * protection-exits directory, and that FlushAsync posts each one and deletes only the markers
 * whose reply has accepted set to true.
 */
using System.Net;
using System.Text.Json;
using BrineVel.ClientObservability;

namespace BrineVel.Tests.ClientObservability;

public sealed class ProtectionExitReporterTests
{
    [Fact]
    public async Task Markers_are_written_and_deleted_only_when_the_server_accepts_them()
    {
        var root = Directory.CreateTempSubdirectory("brinevel-exits-");
        try
        {
            int replies = 0;
            var handler = new ReplyHandler((_, body) =>
            {
                var id = JsonDocument.Parse(body).RootElement.GetProperty("event_id").GetGuid();
                // The first marker is accepted, the second is not.
                return ReplyHandler.Json(HttpStatusCode.OK, $$"""{"event_id":"{{id}}","accepted":{{(++replies == 1 ? "true" : "false")}}}""");
            });
            var reporter = new ProtectionExitReporter(root.FullName, new HttpClient(handler),
                new Uri("https://account.example" + ProtectionExitReporter.EndpointPath));

            var ids = new[] { reporter.RecordExit(), reporter.RecordExit() };
            var directory = Path.Combine(root.FullName, "protection-exits");
            // Marker names are the returned ids in D format. Both lists are ordered because
            // directory listing order is not fixed.
            Assert.Equal(ids.Select(id => $"{id:D}.evt").Order(), Directory.GetFiles(directory).Select(Path.GetFileName).Order());

            await reporter.FlushAsync();

            Assert.Equal(2, handler.Sent.Count);
            var refused = JsonDocument.Parse(handler.Sent[1].Body).RootElement.GetProperty("event_id").GetGuid();
            // The marker named by the second posted body is the only file left.
            Assert.Equal($"{refused:D}.evt", Path.GetFileName(Assert.Single(Directory.GetFiles(directory))));
        }
        finally { root.Delete(true); }
    }
}
