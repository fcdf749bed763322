/*
 * Checks EconomyClient against a ReplyHandler that answers by request path. It covers reading the
 * catalog, history and loadouts with the account's Bearer token and the right query strings,
 * refusing an unknown acquisition, refusing a JSON member the contract lacks, and ValidateLoadouts
 * refusing snapshots that break its rules.
 */
using System.Net;
using BrineVel.Economy;
using BrineVel.Tests.ClientObservability;

namespace BrineVel.Tests.Economy;

public sealed class EconomyClientTests
{
    private static readonly Uri Origin = new("https://api.coach-service.example/");

    /// <summary>
    /// A catalog with one item, one verified recipe and no packs; it has no manufacture references
    /// member, and that reads back as an empty list.
    /// </summary>
    private const string Catalog = """
        {"schema_version":1,"rules_version":"r1",
         "items":[{"id":"ammo","external_id":null,"name":"弹药","category":"ammo","grade":2,"unit":"发"}],
         "recipes":[{"id":"rc","station":"workbench","output_id":"ammo","output_quantity":3,"required_level":1,"durations_by_level":{"1":1800},
           "materials":[{"item_id":"steel","quantity":2}],"additional_fee":100,"verification":"verified",
           "evidence":[{"source_url":"https://rules.example/1","independent_source":"wiki","collected_at":"2025-03-01T00:00:00Z","region":"cn","season":"s5","version":"1.0","decision":"kept"}]}],
         "packs":[]}
        """;
    private const string History = """
        {"schema_version":1,"mode":"historical-test","batch_id":"b1","source":"replay",
         "quotes":[{"item_id":"ammo","sale_price":1000,"observed_at":"2025-03-01T08:00:00Z","source":"market","batch_id":"b1"}]}
        """;
    /// <summary>
    /// A loadout snapshot at level 2 with one candidate whose single item uses the given
    /// acquisition, so a test can swap in an unknown value.
    /// </summary>
    private static string Loadouts(string acquisition) => $$"""
        {"schema_version":1,"lv":2,"batch_id":"b1","fetched_at":"2025-03-01T08:00:00Z","upstream_at":"2025-03-01T07:59:00Z","expires_at":"2025-03-01T09:00:00Z","cache_state":"fresh",
         "groups":[{"name":"突击","candidates":[{"id":"c1","name":"套装一","total_readiness":560000,"total_cost":90000,
           "items":[{"id":"helmet","name":"头盔","slot":"head","quantity":1,"price":90000,"price_delta":null,"acquisition":"{{acquisition}}","acquisition_note":null}]}]}]}
        """;

    private static (EconomyClient Client, ReplyHandler Handler) Create(string acquisition = "market")
    {
        // The catalog and history paths get their own bodies, and every other path gets the
        // loadouts.
        var handler = new ReplyHandler((request, _) => ReplyHandler.Json(HttpStatusCode.OK, request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/economy/catalog" => Catalog,
            "/api/v1/economy/history" => History,
            _ => Loadouts(acquisition),
        }));
        return (new EconomyClient(new HttpClient(handler) { BaseAddress = Origin }, new TokenAuthentication(), Origin), handler);
    }

    [Fact]
    public async Task Reads_catalog_history_and_loadouts_with_the_account_token()
    {
        var (client, handler) = Create();

        var catalog = await client.CatalogAsync("account-1", CancellationToken.None);
        // The batch id contains a space to check that the query escapes it as b%201.
        var history = await client.HistoryAsync("account-1", "b 1", CancellationToken.None);
        var loadouts = await client.LoadoutsAsync("account-1", 2, CancellationToken.None);

        Assert.Equal(1800, catalog.Recipes[0].DurationsByLevel[1]);
        Assert.Equal("steel", catalog.Recipes[0].Materials[0].ItemId);
        Assert.Empty(catalog.ManufactureReferences);
        Assert.Equal(1000m, history.Quotes[0].SalePrice);
        Assert.Equal("?batch_id=b%201", handler.Sent[1].Request.RequestUri!.Query);
        Assert.Equal("?lv=2", handler.Sent[2].Request.RequestUri!.Query);
        Assert.Equal(90000m, loadouts.Groups[0].Candidates[0].TotalCost);
        // TokenAuthentication turns account-1 into token-account-1, and all three requests must
        // carry it.
        Assert.All(handler.Sent, s => Assert.Equal("Bearer token-account-1", s.Request.Headers.Authorization!.ToString()));
    }

    [Fact]
    public async Task Loadouts_with_an_unknown_acquisition_are_refused()
    {
        var (client, _) = Create("gift");

        await Assert.ThrowsAsync<InvalidDataException>(() => client.LoadoutsAsync("account-1", 2, CancellationToken.None));
    }

    [Fact]
    public async Task History_with_a_member_the_contract_lacks_is_refused()
    {
        // An extra expires_at member that the history contract lacks must make deserialization
        // fail rather than be ignored.
        var handler = new ReplyHandler((_, _) => ReplyHandler.Json(HttpStatusCode.OK, History.Replace("\"source\":\"replay\"", "\"source\":\"replay\",\"expires_at\":null")));
        var client = new EconomyClient(new HttpClient(handler) { BaseAddress = Origin }, new TokenAuthentication(), Origin);

        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => client.HistoryAsync("account-1", null, CancellationToken.None));
    }

    [Theory]
    [InlineData("lv")]
    [InlineData("duplicate group")]
    [InlineData("upstream ahead")]
    public void ValidateLoadouts_refuses_a_bad_snapshot(string fault)
    {
        var item = new LoadoutItem("helmet", "头盔", "head", 1, 90000m, null, "market", null);
        var group = new LoadoutGroup("突击", [new LoadoutCandidate("c1", "套装一", 560000m, 90000m, [item])]);
        var at = new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var snapshot = new LoadoutSnapshot(1, 2, "b1", at, at, at.AddHours(1), "fresh", [group]);
        // The base snapshot passes for level 2, so each fault on its own causes the refusal.
        EconomyClient.ValidateLoadouts(snapshot, 2);

        // The faults are level 3 when level 2 was asked for, the same group twice, and an upstream
        // time six minutes after the fetch time.
        var bad = fault switch
        {
            "lv" => snapshot with { Lv = 3 },
            "duplicate group" => snapshot with { Groups = [group, group] },
            _ => snapshot with { UpstreamAt = at.AddMinutes(6) },
        };

        Assert.Throws<InvalidDataException>(() => EconomyClient.ValidateLoadouts(bad, 2));
    }
}
