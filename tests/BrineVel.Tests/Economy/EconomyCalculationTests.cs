/*
 * Checks the economy arithmetic: how HistoricalPrices picks latest quotes and history windows,
 * when signed current quotes expire, manufacture profit, ammunition pack choice, and loadout
 * budgets after owned stock.
 */
using BrineVel.Economy;

namespace BrineVel.Tests.Economy;

public sealed class EconomyCalculationTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private static HistoricalQuote Quote(string id, decimal price, double hoursBefore = 0) => new(id, price, Now.AddHours(-hoursBefore), "market", "b1");

    private static HistoricalPrices Prices(params HistoricalQuote[] quotes) => new(new(1, "historical-test", "b1", "replay", quotes));

    [Fact]
    public void HistoricalPrices_latest_and_history_are_anchored_at_the_batch_cutoff()
    {
        // The steel quote two hours after Now sets the cutoff. The 24-hour window therefore starts
        // 22 hours before Now and holds 120 and 130 but not the 48-hour-old 100.
        var prices = Prices(Quote("ammo", 100, 48), Quote("ammo", 130, 1), Quote("ammo", 120, 10), Quote("steel", 50, -2));

        Assert.Equal(130m, prices.Latest("ammo")!.SalePrice);
        Assert.Equal(Now.AddHours(2), prices.CutoffAt);
        Assert.Equal([120m, 130m], prices.History("ammo", TimeSpan.FromHours(24)).Select(q => q.SalePrice));
        Assert.Null(prices.Latest("missing"));
    }

    [Fact]
    public void Current_snapshot_quotes_count_as_missing_once_expired()
    {
        var now = Now;
        // A quote expiring 30 minutes after Now is the latest until the clock reaches that
        // instant, and this mode returns no history.
        var prices = new HistoricalPrices(new(1, "signed-current-snapshot", "b1", "signed",
            [Quote("ammo", 100, 1) with { ExpiresAt = Now.AddMinutes(30) }]), () => now);

        Assert.Equal(100m, prices.Latest("ammo")!.SalePrice);
        Assert.Empty(prices.History("ammo", TimeSpan.FromHours(24)));
        now = Now.AddMinutes(30);
        Assert.Null(prices.Latest("ammo"));
    }

    [Theory]
    [InlineData("verified", 100, 2410)]
    [InlineData("source-only", 100, null)]
    [InlineData("verified", null, null)]
    public void Manufacture_nets_sale_after_fee_materials_and_additional_fee(string verification, int? fee, int? expectedNet)
    {
        // From 3 × 1000 = 3000, the fee of 390, steel at 2 × 50 = 100 and the additional fee of
        // 100 leave 2410. 1800 s is half an hour, giving 4820 per hour. Unverified recipes or a
        // missing fee give no result.
        var recipe = new ManufactureRecipe("rc", "workbench", "ammo", 3, 1, new() { [1] = 1800 }, [new("steel", 2)], fee, verification, []);

        var result = EconomyCalculations.Manufacture(recipe, 1, Prices(Quote("ammo", 1000), Quote("steel", 50)));

        Assert.Equal(expectedNet, (int?)result?.Net);
        if (result is null) return;
        Assert.Equal(390m, result.SaleFee);
        Assert.Equal(4820m, result.NetPerHour);
    }

    [Fact]
    public void PackTopOne_picks_the_option_worth_most()
    {
        var pack = new AmmoPack("p1", "弹药箱", "cn", "s5", "1.0", [new("a", 10, "verified"), new("b", 3, "verified")], []);

        // a yields 10 × 50 = 500 and b yields 3 × 200 = 600, so b wins.
        var best = EconomyCalculations.PackTopOne(pack, Prices(Quote("a", 50), Quote("b", 200)));

        Assert.Equal("b", best!.Option.ItemId);
        Assert.Equal(600m, best.ChoiceValue);
    }

    [Fact]
    public void FilterBudget_offsets_owned_stock_once_and_charges_non_market_items_in_full()
    {
        LoadoutItem Item(string acquisition) => new("ammo", "弹药", "bag", 2, 10m, null, acquisition, null);
        var market = new LoadoutCandidate("c1", "市场", 1m, 40m, [Item("market"), Item("market")]);
        var exchange = new LoadoutCandidate("c2", "兑换", 1m, 40m, [Item("exchange")]);
        OwnedQuantity[] owned = [new("ammo", 3)];

        // The market candidate needs four units at 10 over two lines, and the 3 owned units count
        // once, so one unit is left to buy. The exchange candidate is charged its full 40, so only
        // the market candidate fits a budget of 20.
        Assert.Equal(10m, EconomyCalculations.AdditionalPurchase(market, owned));
        Assert.Equal(40m, EconomyCalculations.AdditionalPurchase(exchange, owned));
        Assert.Equal([market], EconomyCalculations.FilterBudget(new("组", [market, exchange]), 20m, owned));
    }
}
