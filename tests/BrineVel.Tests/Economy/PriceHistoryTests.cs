/*
 * Checks price history. PriceHistoryClient follows page cursors and builds a series, and
 * PriceHistoryWire rejects pages that break the wire contract. The client accepts only its account
 * server as origin, and PriceHistorySeries resolves points that share a timestamp.
 */
using System.Net;
using System.Text.Json;
using BrineVel.Economy;
using BrineVel.Tests.ClientObservability;

namespace BrineVel.Tests.Economy;

public sealed class PriceHistoryTests
{
    private static readonly DateTimeOffset To = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Range = TimeSpan.FromHours(24);

    /// <summary>
    /// A point observed hoursBefore hours before To, at revision 3 unless another is given; the
    /// revision also names the snapshot.
    /// </summary>
    private static PriceHistoryPoint Point(int hoursBefore, long price, long revision = 3) =>
        new("ammo", "弹药", price, To.AddHours(-hoursBefore), To.AddHours(-hoursBefore + 1), "collector", "market", "snap-" + revision,
            revision, "published", To.AddHours(-hoursBefore), null, null, 1, 1, 1, false, 1, revision);

    /// <summary>
    /// A page for the 24 hours ending at To, with gaps before the first and after the last
    /// observation; a non-null next cursor means more pages follow.
    /// </summary>
    private static PriceHistoryPage Page(PriceHistoryPoint[] points, string? next, DateTimeOffset first, DateTimeOffset last) =>
        new(1, true, "internal", "ammo", "弹药", To - Range, To, To, 3, first, last, 30, false, points.Length, next is not null, next, points,
            new(null, null, null), [new(To - Range, first, "before_first_observation"), new(last, To, "after_last_observation")]);

    private static byte[] Json(PriceHistoryPage page) => JsonSerializer.SerializeToUtf8Bytes(page, PriceHistoryWire.Options);

    [Fact]
    public async Task Client_reads_every_page_and_builds_the_series()
    {
        PriceHistoryPoint[] all = [Point(20, 200), Point(10, 220), Point(2, 250)];
        var first = Page(all[..2], "c1", all[0].ObservedAt, all[2].ObservedAt);
        var second = Page(all[2..], null, all[0].ObservedAt, all[2].ObservedAt);
        // The first request gets the first two points and cursor c1, and a request carrying
        // cursor=c1 gets the last point.
        var handler = new ReplyHandler((request, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Json(request.RequestUri!.Query.Contains("cursor=c1") ? second : first))
        });
        var client = new PriceHistoryClient(new HttpClient(handler) { BaseAddress = new Uri("https://api.coach-service.example") }, // as the app hands it
            new TokenAuthentication(), 2);

        var read = await client.ReadAsync("account-1", "ammo", Range, null, CancellationToken.None);

        Assert.Equal(2, handler.Sent.Count);
        // The follow-up request repeats the end time with microseconds and an escaped colon.
        Assert.Contains("end_at=2025-03-01T08%3A00%3A00.000000Z", handler.Sent[1].Request.RequestUri!.Query);
        Assert.Equal(all, read.Points);
        // From 200 to 250 is a 25% rise.
        Assert.Equal(25m, read.Series.ObservedChangePercent);
        Assert.Equal("Bearer token-account-1", handler.Sent[0].Request.Headers.Authorization!.ToString());
    }

    [Theory]
    [InlineData("duplicate key")]
    [InlineData("gap")]
    [InlineData("revision above anchor")]
    public void Wire_refuses_a_page_that_breaks_the_contract(string fault)
    {
        PriceHistoryPoint[] points = [Point(20, 200), Point(2, 250)];
        var page = Page(points, null, points[0].ObservedAt, points[1].ObservedAt);
        var json = System.Text.Encoding.UTF8.GetString(Json(page));
        // The unchanged page reads without error, so each fault alone is what fails.
        PriceHistoryWire.Read(Json(page), "ammo", Range, 10);

        // The faults are a repeated channel key, a leading gap that ends 21 hours before To while
        // the first point is at 20 hours, and a second point raised to revision 4.
        json = fault switch
        {
            "duplicate key" => json.Replace("\"channel\":\"internal\"", "\"channel\":\"internal\",\"channel\":\"internal\""),
            "gap" => System.Text.Encoding.UTF8.GetString(Json(page with { Gaps = [new(To - Range, To.AddHours(-21), "before_first_observation")] })),
            _ => System.Text.Encoding.UTF8.GetString(Json(page with { Points = [points[0], points[1] with { Revision = 4, LastCarriedRevision = 4 }] })),
        };

        Assert.Throws<InvalidDataException>(() => PriceHistoryWire.Read(System.Text.Encoding.UTF8.GetBytes(json), "ammo", Range, 10));
    }

    [Fact]
    public void Client_refuses_an_origin_other_than_the_account_server()
    {
        // Without an explicit origin, a base address on another host is refused.
        var http = new HttpClient { BaseAddress = new Uri("https://api.service.example/") };

        Assert.Throws<ArgumentException>(() => new PriceHistoryClient(http, new TokenAuthentication()));
    }

    [Fact]
    public void Series_keeps_the_highest_revision_per_timestamp_and_refuses_a_price_conflict_at_it()
    {
        PriceHistoryObservation At(int hoursBefore, decimal price, long revision, string source = "a") =>
            new("ammo", price, To.AddHours(-hoursBefore), revision, source);

        // At 5 hours the revision-2 price of 300 beats the revision-1 price of 200, and the sample
        // is flagged as conflicting. The 30-hour point falls outside the range, leaving 300 then
        // 240, a 20% fall. Two sources giving different prices at the same revision are refused.
        var series = PriceHistorySeries.Create("ammo", To, Range, [At(5, 300, 2), At(5, 200, 1), At(1, 240, 1), At(30, 999, 1)]);

        Assert.Equal([300m, 240m], series.Samples.Select(s => s.Selected.SalePrice));
        Assert.True(series.Samples[0].HasConflictingPrices);
        Assert.Equal(-20m, series.ObservedChangePercent);
        Assert.Throws<InvalidDataException>(() => PriceHistorySeries.Create("ammo", To, Range, [At(5, 300, 2), At(5, 310, 2, "b")]));
    }
}
