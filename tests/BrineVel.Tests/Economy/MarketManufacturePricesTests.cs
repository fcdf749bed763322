/*
 * Checks MarketManufacturePrices, which maps items of a rules catalog onto a market catalog and
 * prices recipes from live market quotes; materials without a quote are priced through exchange
 * rules. Create builds both catalogs, one reviewed binding, and either a steel-based exchange or a
 * cycle between x and y.
 */
using BrineVel.Economy;

namespace BrineVel.Tests.Economy;

public sealed class MarketManufacturePricesTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private static EconomyItem Item(string id, string name, int grade = 1, string unit = "个") => new(id, null, name, "material", grade, unit);

    private static MilitaryExchangeRule Exchange(string output, string material) =>
        new(output, 1, 100m, [new(material, 1)], "后勤", 0, 0, 0, Now, "https://rules.example/x");

    private static MarketManufacturePrices Create(bool cycle)
    {
        var rules = new EconomyCatalog(1, "r1",
            [Item("out", "成品"), Item("x", "兑换件"), Item("y", "中间件"), Item("steel", "钢材"), Item("gun", "ＡＫ47"), Item("bound", "绑定件", 2), Item("twin", "同名")], [], []);
        var market = new EconomyCatalog(1, "m1",
            [Item("out", "成品"), Item("steel", "钢材"), Item("m-ak", "ak 47"), Item("m-bound", "市场绑定件", 2), Item("t1", "同名"), Item("t2", "同 名")], [], []);
        var support = new ManufacturePricingSupport(1, [], [], [],
            cycle ? [Exchange("x", "y"), Exchange("y", "x")] : [Exchange("x", "steel")],
            [new("bound", "绑定件", 2, "个", "m-bound", "市场绑定件", 2, "obj", "reviewed", "https://rules.example/b", "")]);
        // Signed quotes five minutes old that expire in an hour, read with the clock fixed at Now,
        // count as current.
        HistoricalQuote Quote(string id, decimal price) => new(id, price, Now.AddMinutes(-5), "signed", "b1") { ExpiresAt = Now.AddHours(1) };
        var prices = new HistoricalPrices(new(1, "signed-current-snapshot", "b1", "signed", [Quote("out", 1000), Quote("steel", 50)]), () => Now);
        return new MarketManufacturePrices(rules, market, prices, support: support);
    }

    [Theory]
    [InlineData("bound", "m-bound")]  // reviewed binding to a listing of another id and name
    [InlineData("steel", "steel")]    // exact id
    [InlineData("gun", "m-ak")]       // full-width name matches after NFKC
    [InlineData("twin", null)]        // two market listings share the name
    public void Resolve_maps_a_source_item_to_one_market_item(string sourceId, string? marketId)
    {
        Assert.Equal(marketId, Create(cycle: false).Resolve(sourceId)?.Id);
    }

    [Theory]
    [InlineData(false, 560)]
    [InlineData(true, null)]
    public void Calculate_prices_materials_through_exchange_chains_and_stops_at_a_cycle(bool cycle, int? expectedNet)
    {
        // Material x costs 50 for steel plus the exchange's 100, so 150 each and 300 for two. The
        // sale of 1000 less its 130 fee, less 300 and the 10 fee, nets 560, and 600 s gives 560 ×
        // 6 = 3360 per hour. When x and y exchange into each other, no price exists and the reason
        // says so.
        var recipe = new ManufactureRecipe("rc", "workbench", "out", 1, 1, new() { [1] = 600 }, [new("x", 2)], 10m, "verified", []);
        var prices = Create(cycle);

        var result = prices.Calculate(recipe, 1);

        Assert.Equal(expectedNet, (int?)result?.Net);
        if (result is null)
        {
            Assert.StartsWith("缺少有效报价或无法唯一对应", prices.UnavailableReason(recipe, 1));
            return;
        }
        Assert.Equal(150m, result.Materials[0].UnitPrice);
        Assert.Equal(3360m, result.NetPerHour);
    }
}
