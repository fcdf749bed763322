/*
 * Exercises the economy data sources against in-memory HTTP handlers. A signed feed is synced
 * through PriceSyncService and exposed by SignedPriceEconomySource as the current catalog and
 * price history. The production factory is expected to fail with trust_missing. The public
 * manufacture reference parser reads a scripted crafting page and refuses altered variants.
 * Shipped manufacture data prices a recipe against a one-item market. History replay is refused at
 * startup for a production profile.
 */
using System.Net;
using System.Text;
using BrineVel.App;
using BrineVel.Economy;
using BrineVel.Platform.Windows;
using BrineVel.PriceSync;
using BrineVel.Tests.ClientObservability;
using BrineVel.Tests.PriceSync;

namespace BrineVel.Tests.App;

public sealed class EconomySourceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinevel-economy-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    /// <summary>
    /// An EconomyClient with a placeholder base address and fresh token authentication, passed to
    /// each source as its loadout client.
    /// </summary>
    private static EconomyClient Loadouts() =>
        new(new HttpClient { BaseAddress = new Uri("https://api.service.example/") }, new TokenAuthentication());

    [Fact]
    public async Task Signed_feed_becomes_the_current_catalog_with_per_round_units()
    {
        var feed = new SignedFeed();
        var observed = DateTimeOffset.UtcNow.AddHours(-1);
        // Three items observed an hour ago. Item 2001, a cartridge, is expected to get the unit 发.
        // Item 9 is expected under 未分类 with the unit 件.
        feed.Publish(42, [SignedFeed.Item(1001, "AKM突击步枪", 50000, observed), SignedFeed.Item(2001, "7.62x39mm PS", 900, observed),
            SignedFeed.Item(9, "未收录物资", 10, observed)]);
        // Anonymous read-only transport and a cache under _root, both given the fake feed's
        // verifier, so packages are checked against that feed's signing key.
        var service = new PriceSyncService(new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly, new ReplyHandler(feed.Respond)),
            feed.Verifier(), new PriceCache(_root, feed.Verifier()), SignedFeed.Channel);
        // The source gets its data through this delegate: run one sync, then hand back the
        // snapshot the service now holds.
        using var source = new SignedPriceEconomySource(async cancellation =>
        {
            await service.SyncAsync(cancellation);
            return service.Status.Snapshot!;
        }, Loadouts(), manufactureRules: PublicManufactureCatalog.TryLoad);

        // Catalog first, then history for the same user; the single-manifest assertion below
        // relies on history reusing the catalog's read.
        var catalog = await source.CatalogAsync("user-1", default);
        var prices = new HistoricalPrices((await source.HistoryAsync("user-1", null, default))!);

        Assert.Equal(EconomySourceMode.SignedCurrentPrices, source.Mode);
        // The rules version is the signed-v3 prefix joined to the published feed version, 42.
        Assert.Equal("signed-v3-42", catalog.RulesVersion);
        Assert.Equal(["df-tid-1001", "df-tid-2001", "df-tid-9"], catalog.Items.Select(i => i.Id));
        Assert.Equal(["件", "发", "件"], catalog.Items.Select(i => i.Unit));
        Assert.Equal("未分类", catalog.Items[2].Category);
        Assert.NotNull(catalog.ManufactureRules);
        Assert.True(prices.IsCurrentSnapshot);
        Assert.Equal(900m, prices.Latest("df-tid-2001")!.SalePrice);
        // The history of the same account comes from the catalog's read: one manifest request.
        Assert.Single(feed.Requested, path => path == "/api/v3/manifest");
    }

    [Fact]
    public async Task Production_source_refuses_the_shipped_release_that_holds_no_key()
    {
        // The production factory uses the release configuration shipped with the program, which
        // here holds no trusted key.
        using var source = SignedPriceEconomySource.CreateProduction(_root, Loadouts());

        var error = await Assert.ThrowsAsync<PriceSyncException>(() => source.CatalogAsync("user-1", default));

        // The failure reason travels as the exception message.
        Assert.Equal("trust_missing", error.Message);
    }

    /// <summary>
    /// Builds a page with one recipe inside window.crafting.initialRecipes. Each parameter is
    /// pasted into the JSON raw, so a quoted price becomes a JSON string and an unquoted one a
    /// number.
    /// </summary>
    private static string Page(string grade = "4", string price = "186000", string updated = "2025-06-01 10:00") =>
        "<script>window.crafting = { initialRecipes: [{\"output\":{\"objectId\":\"13560000002\",\"name\":\"HVK旋风强化导气\",\"grade\":" + grade +
        ",\"category\":\"acc\",\"currentPrice\":" + price + ",\"lastUpdate\":\"" + updated + "\"}}], page: 1 };</script>";

    /// <summary>
    /// 02:30 UTC is 10:30 in UTC+8, half an hour after the page's default lastUpdate of 10:00.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 2, 30, 0, TimeSpan.Zero);

    [Fact]
    public async Task Yunmaku_page_gives_a_two_hour_quote_read_as_china_time()
    {
        // Only a request whose query carries the escaped item name gets the page; every other
        // request gets 404.
        var handler = new ReplyHandler(request => request.RequestUri!.Query.Contains(Uri.EscapeDataString("HVK旋风强化导气"))
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Page(), Encoding.UTF8) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

        var quotes = await new PublicManufactureReferenceSource(new HttpClient(handler), () => Now).ReadAsync(default);

        var quote = Assert.Single(quotes);
        Assert.Equal("yunmaku-object:13560000002", quote.SourceItemId);
        Assert.Equal(186000m, quote.UnitPrice);
        // 10:00 read as UTC+8 gives 02:00 UTC; the quote expires two hours later at 04:00 UTC,
        // still after Now.
        Assert.Equal(new DateTimeOffset(2025, 6, 1, 2, 0, 0, TimeSpan.Zero), quote.ObservedAt);
        Assert.Equal(quote.ObservedAt.AddHours(2), quote.ExpiresAt);
        Assert.All(handler.Sent, sent => Assert.Equal("www.yunmaku.com", sent.Request.RequestUri!.Host));
    }

    /// <summary>
    /// Each row changes one field of the accepted page: grade 3 instead of 4, a fractional price,
    /// an update at 08:00 UTC+8 (00:00 UTC, two and a half hours before Now), a date with no time,
    /// and a price sent as a JSON string.
    /// </summary>
    [Theory]
    [InlineData("3", "186000", "2025-06-01 10:00")]
    [InlineData("4", "186000.5", "2025-06-01 10:00")]
    [InlineData("4", "186000", "2025-06-01 08:00")]
    [InlineData("4", "186000", "2025-06-01")]
    [InlineData("4", "\"186000\"", "2025-06-01 10:00")]
    public void Yunmaku_page_with_a_wrong_grade_price_or_time_is_refused(string grade, string price, string updated)
    {
        Assert.Null(PublicManufactureReferenceSource.Parse(Encoding.UTF8.GetBytes(Page(grade, price, updated)),
            "13560000002", "HVK旋风强化导气", "acc", "https://www.yunmaku.com/", Now));
    }

    [Fact]
    public void Yunmaku_page_without_the_recipe_array_is_refused()
    {
        // One page lacks the recipe marker entirely; the other stops inside the first recipe
        // object.
        foreach (var page in new[] { "<html>no recipes</html>", "initialRecipes: [{\"output\":" })
            Assert.Null(PublicManufactureReferenceSource.Parse(Encoding.UTF8.GetBytes(page), "13560000002", "HVK旋风强化导气", "acc", "https://www.yunmaku.com/", Now));
    }

    [Fact]
    public void Shipped_manufacture_data_loads_and_prices_a_recipe()
    {
        // The shipped data must hold exactly one pharmacy recipe, since Single below throws
        // otherwise.
        var rules = PublicManufactureCatalog.Load();
        var now = DateTimeOffset.UtcNow;
        // A one-item market whose single item is the recipe output the test expects.
        var market = new EconomyCatalog(1, "signed-v3-1", [new("df-tid-4001", null, "弹力绷带", "药品", 1, "件")], [], []);
        // A signed price of 3000 for that item, valid for another hour.
        var prices = new HistoricalPrices(new(1, "signed-current-snapshot", "b1", "服务器签名价格",
            [new HistoricalQuote("df-tid-4001", 3000, now, "signed", "b1") { ExpiresAt = now.AddHours(1) }]));

        var result = new MarketManufacturePrices(rules, market, prices, PublicMilitarySupplyPrices.Load(), PublicManufacturePricingSupport.Load())
            .Calculate(rules.Recipes.Single(r => r.Station == "pharmacy"), 1);

        Assert.NotNull(result);
        Assert.Equal("df-tid-4001", result.Output.Id);
        // The single material is expected to carry a military supply price from the shipped table.
        Assert.NotNull(Assert.Single(result.Materials).MilitarySupply);
    }

    [Fact]
    public void History_replay_is_refused_while_the_build_does_not_enable_it()
    {
        // With a production profile, an empty argument list resolves to no replay, while the
        // replay startup argument throws.
        var profile = new ClientRuntimeProfile("production", false, BrineVel.Auth.ProductAccountApi.ProductionOrigin, _root, "1.3.6");

        Assert.Null(EconomyHistoryReplay.ResolveForStartup([], profile));
        Assert.Throws<InvalidOperationException>(() => EconomyHistoryReplay.ResolveForStartup([EconomyHistoryReplay.StartupArgument], profile));
    }
}
